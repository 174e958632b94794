/*
 * Models one tab in a tabbed view: bindable display state (id, header, icon, view name, closable
 * and selected flags) plus commands that refresh or close tabs. Each tab needs the shared OpenTabs
 * collection and an event aggregator assigned after construction. The four Has… properties look at
 * this tab's position in OpenTabs. Every bulk close command picks the closable tabs from a
 * snapshot and passes each one to CloseTab. CloseTab publishes TabClosedEvent and then removes the
 * tab, and refresh publishes TabRefreshEvent only for tabs that carry a TabSource.
 */
using System.Collections.ObjectModel;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using VELVERO.Admin.Core;
using VELVERO.Admin.Event;

namespace VELVERO.Admin.Module
{
    /// <summary>
    /// 标签项模型
    /// </summary>
    public class TabItemModel : BindableBase
    {
        /// <summary>
        /// The close commands remove from this collection and the Has… properties index into it.
        /// While it is null, every close command returns at once and each Has… property is false.
        /// </summary>
        public ObservableCollection<TabItemModel> OpenTabs { get; set; }

        /// <summary>
        /// While this is null, no refresh or close events are published, but CloseTab still removes
        /// tabs from OpenTabs.
        /// </summary>
        public IEventAggregator EventAggregator { get; set; }

        public TabItemModel()
        {
            // The "N" format writes the Guid as 32 hex digits with no hyphens, so every instance
            // gets a distinct id with the TabRegion_ prefix.
            Id = $"TabRegion_{Guid.NewGuid():N}";

            // Each command acts on the tab passed as its parameter, not on this instance, so one
            // tab's menu can operate on any tab in OpenTabs.
            RefreshTabCommand = new DelegateCommand<TabItemModel>(RefreshTab);

            CloseTabCommand = new DelegateCommand<TabItemModel>(CloseTab);
            CloseLeftTabsCommand = new DelegateCommand<TabItemModel>(CloseLeftTabs);
            CloseRightTabsCommand = new DelegateCommand<TabItemModel>(CloseRightTabs);
            CloseOtherTabsCommand = new DelegateCommand<TabItemModel>(CloseOtherTabs);
            CloseAllTabsCommand = new DelegateCommand<TabItemModel>(CloseAllTabs);
        }

        /// <summary>
        /// 唯一ID
        /// </summary>
        private string _id;
        /// <summary>
        /// 唯一ID
        /// </summary>
        public string Id
        {
            get { return _id; }
            set { SetProperty(ref _id, value); }
        }

        /// <summary>
        /// Header
        /// </summary>
        private string _header;
        /// <summary>
        /// Header
        /// </summary>
        public string Header
        {
            get { return _header; }
            set { SetProperty(ref _header, value); }
        }

        /// <summary>
        /// 图标
        /// </summary>
        private string _icon = string.Empty;
        /// <summary>
        /// 图标
        /// </summary>
        public string Icon
        {
            get { return _icon; }
            set { SetProperty(ref _icon, value); }
        }

        /// <summary>
        /// 图标类型
        /// </summary>
        private IconTypeEnum? _iconType;
        /// <summary>
        /// 图标类型
        /// </summary>
        public IconTypeEnum IconType
        {
            // While the backing field is still null, the getter returns default(IconTypeEnum), the
            // enum member with value 0.
            get { return _iconType.GetValueOrDefault(); }
            set { SetProperty(ref _iconType, value); }
        }

        /// <summary>
        /// ViewName
        /// </summary>
        private string _viewName = string.Empty;
        /// <summary>
        /// ViewName
        /// </summary>
        public string ViewName
        {
            get { return _viewName; }
            set { SetProperty(ref _viewName, value); }
        }

        private bool _isClosable = true;
        /// <summary>
        /// 是否可关闭
        /// </summary>
        public bool IsClosable
        {
            get { return _isClosable; }
            set { SetProperty(ref _isClosable, value); }
        }

        /// <summary>
        /// 是否选中
        /// </summary>
        private bool _isSelected = false;
        /// <summary>
        /// 是否选中
        /// </summary>
        public bool IsSelected
        {
            get { return _isSelected; }
            set { SetProperty(ref _isSelected, value); }
        }

        /// <summary>
        /// 关联数据Entity
        /// </summary>
        public TabSource? TabSource { get; set; }

        /// <summary>
        /// 是否存在可关闭的左侧页签
        /// </summary>
        public bool HasClosableLeft => OpenTabs != null && OpenTabs.Take(OpenTabs.IndexOf(this)).Any(t => t.IsClosable);
        /// <summary>
        /// 是否存在可关闭的右侧页签
        /// </summary>
        public bool HasClosableRight => OpenTabs != null && OpenTabs.Skip(OpenTabs.IndexOf(this) + 1).Any(t => t.IsClosable);
        /// <summary>
        /// 是否存在可关闭的其他页签
        /// </summary>
        public bool HasClosableOther => OpenTabs != null && OpenTabs.Where(t => t != this).Any(t => t.IsClosable);
        /// <summary>
        /// 是否存在可关闭的页签（包括自己）
        /// </summary>
        public bool HasClosableAny => OpenTabs != null && OpenTabs.Any(t => t.IsClosable);

        #region 命令

        /// <summary>
        /// 刷新Command
        /// </summary>
        public DelegateCommand<TabItemModel> RefreshTabCommand { get; }
        /// <summary>
        /// 关闭Command
        /// </summary>
        public DelegateCommand<TabItemModel> CloseTabCommand { get; }

        /// <summary>
        /// 关闭左侧Command
        /// </summary>
        public DelegateCommand<TabItemModel> CloseLeftTabsCommand { get; }
        /// <summary>
        /// 关闭右侧Command
        /// </summary>
        public DelegateCommand<TabItemModel> CloseRightTabsCommand { get; }
        /// <summary>
        /// 关闭其他Command
        /// </summary>
        public DelegateCommand<TabItemModel> CloseOtherTabsCommand { get; }
        /// <summary>
        /// 全部关闭Command
        /// </summary>
        public DelegateCommand<TabItemModel> CloseAllTabsCommand { get; }
        #endregion 命令

        /// <summary>
        /// 刷新标签
        /// </summary>
        /// <param name="tabItemModel"></param>
        private void RefreshTab(TabItemModel tabItemModel)
        {
            // A null tab or a tab without a TabSource is ignored, so subscribers always receive a
            // tab whose TabSource is set.
            if (tabItemModel?.TabSource == null)
            {
                return;
            }
            EventAggregator?.GetEvent<TabRefreshEvent>().Publish(tabItemModel);
        }

        /// <summary>
        /// 关闭标签
        /// </summary>
        /// <param name="tabItemModel"></param>
        private void CloseTab(TabItemModel tabItemModel)
        {
            // The != true comparison also rejects a null tab, because null?.IsClosable is null.
            // Tabs whose IsClosable is false are never removed by any command.
            if (tabItemModel?.IsClosable != true || OpenTabs?.Any() != true)
            {
                return;
            }
            // The event is published before removal, so subscribers still find the tab in
            // OpenTabs.
            EventAggregator?.GetEvent<TabClosedEvent>().Publish(tabItemModel);
            // Collection.Remove returns false for a tab that is not present, so closing an absent
            // tab does nothing.
            OpenTabs.Remove(tabItemModel);
        }

        /// <summary>
        /// 关闭左侧标签
        /// </summary>
        /// <param name="tabItemModel"></param>
        private void CloseLeftTabs(TabItemModel tabItemModel)
        {
            if (OpenTabs?.Any() != true)
            {
                return;
            }
            var index = OpenTabs.IndexOf(tabItemModel);
            // An index of -1 (tab not found) or 0 (leftmost tab) leaves nothing on the left to
            // close.
            if (index <= 0)
            {
                return;
            }
            // ToList takes a snapshot because CloseTab removes items from OpenTabs, and changing
            // an ObservableCollection while enumerating it throws. For example, with tabs
            // [A,B,C,D] and target C (index 2), Take(2) selects A and B.
            var tabsToClose = OpenTabs.Take(index).Where(t => t.IsClosable).ToList();
            foreach (var item in tabsToClose)
            {
                CloseTab(item);
            }
        }

        /// <summary>
        /// 关闭右侧标签
        /// </summary>
        /// <param name="tabItemModel"></param>
        private void CloseRightTabs(TabItemModel tabItemModel)
        {
            if (OpenTabs?.Any() != true)
            {
                return;
            }
            var index = OpenTabs.IndexOf(tabItemModel);
            // A tab that is missing, or is the last tab (index Count-1, such as 3 of 4), has
            // nothing to its right.
            if (index < 0 || index >= OpenTabs.Count - 1)
            {
                return;
            }
            // With tabs [A,B,C,D] and target B (index 1), Skip(2) selects C and D. Only the
            // closable ones among them are closed.
            var tabsToClose = OpenTabs.Skip(index + 1).Where(t => t.IsClosable).ToList();
            foreach (var item in tabsToClose)
            {
                CloseTab(item);
            }
        }

        /// <summary>
        /// 关闭其他标签
        /// </summary>
        /// <param name="tabItemModel"></param>
        private void CloseOtherTabs(TabItemModel tabItemModel)
        {
            if (OpenTabs?.Any() != true)
            {
                return;
            }
            // Comparison is by reference, so the target stays even if it is closable. A null or
            // absent target closes every closable tab.
            var tabsToClose = OpenTabs.Where(t => t != tabItemModel && t.IsClosable).ToList();
            foreach (var item in tabsToClose)
            {
                CloseTab(item);
            }
        }

        /// <summary>
        /// 关闭所有标签
        /// </summary>
        /// <param name="tabItemModel"></param>
        private void CloseAllTabs(TabItemModel tabItemModel)
        {
            if (OpenTabs?.Any() != true)
            {
                return;
            }
            // The parameter is not used here. All closable tabs are closed, including the one the
            // command came from, and non-closable tabs remain.
            var tabsToClose = OpenTabs.Where(t => t.IsClosable).ToList();
            foreach (var item in tabsToClose)
            {
                CloseTab(item);
            }
        }

    }
}
