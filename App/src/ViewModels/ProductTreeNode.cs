/*
 * Tree node whose observable Children collection lets a bound view track additions and removals. A
 * node is a product exactly when DeviceTypeKey is non-null, and nodes start expanded.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

using Material.Icons;

namespace App.ViewModels
{
    public partial class ProductTreeNode : ObservableObject
    {
        public string Title { get; init; } = "";
        public string? Subtitle { get; init; }
        public string? DeviceTypeKey { get; init; }

        [ObservableProperty] private bool _isExpanded = true;

        public ObservableCollection<ProductTreeNode> Children { get; } = new();
        public bool IsProduct => DeviceTypeKey != null;
        /// <summary>
        /// A plain settable property, so setting it raises no change notification.
        /// </summary>
        public int ProductCount { get; set; }
    }
}
