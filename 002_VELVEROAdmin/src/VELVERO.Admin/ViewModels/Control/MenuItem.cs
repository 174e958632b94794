/*
 * A menu tree node with a parent link, an expanded flag routed through SetProperty, and an
 * observable list of child nodes.
 */
using System.Collections.ObjectModel;
using VELVERO.Admin.Module;

namespace VELVERO.Admin.ViewModels.Control
{
    public class MenuItem : TabSource
    {
        /// <summary>
        /// Adding an item to Children does not set this; callers must assign it themselves.
        /// </summary>
        public MenuItem? Parent { get; set; }

        private bool _isExpanded = false;

        public bool IsExpanded
        {
            get => _isExpanded;
            set => SetProperty(ref _isExpanded, value);
        }

        public ObservableCollection<MenuItem> Children { get; set; } = new ObservableCollection<MenuItem>();
    }
}
