using System.Windows.Input;
using Prism.Mvvm;
using Prism.Navigation;
using VELVERO.Admin.Core;

namespace VELVERO.Admin.Module
{
    /// <summary>
    /// 标签数据源
    /// </summary>
    public class TabSource : BindableBase
    {
        public TabSource() { }

        /// <summary>
        /// 标签名
        /// </summary>
        public virtual string Name { get; set; }

        /// <summary>
        /// 图标
        /// </summary>
        public virtual string Icon { get; set; }

        /// <summary>
        /// ViewName
        /// </summary>
        public virtual string ViewName { get; set; }

        /// <summary>
        /// 按钮单击事件参数
        /// </summary>
        public INavigationParameters NavigationParameter { get; set; }

        /// <summary>
        /// 是否选中
        /// </summary>
        private bool _isSelected = false;
        /// <summary>
        /// 是否选中
        /// </summary>
        public virtual bool IsSelected
        {
            get { return _isSelected; }
            // SetProperty raises PropertyChanged only when the value differs, so bound views
            // follow selection changes. Name, Icon, ViewName and IconType are plain properties and
            // raise no notification after binding.
            set { SetProperty(ref _isSelected, value); }
        }

        /// <summary>
        /// 是否可关闭
        /// </summary>
        private bool _isClosable = true;
        /// <summary>
        /// 是否可关闭
        /// </summary>
        public bool IsClosable
        {
            get { return _isClosable; }
            // Tabs start closable; changes notify bindings the same way as IsSelected.
            set { SetProperty(ref _isClosable, value); }
        }

        /// <summary>
        /// 图标类型
        /// </summary>
        public virtual IconTypeEnum IconType { get; set; } = IconTypeEnum.None;

        /// <summary>
        /// 自定义事件ICommand
        /// </summary>
        public ICommand Command { get; set; }
    }
}
