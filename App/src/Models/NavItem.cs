using CommunityToolkit.Mvvm.ComponentModel;
using Material.Icons;

namespace App.Models
{
    // Presentation-only nav item the app shell binds to. Not serialized.
    public partial class NavItem : ObservableObject
    {
        /// <summary>
        /// Id and Title both feed DisplayTitle; the empty-string defaults keep them non-null when
        /// unset.
        /// </summary>
        public string Id { get; init; } = "";
        public string Title { get; init; } = "";
        public MaterialIconKind IconKind { get; init; } = MaterialIconKind.Home;

        // Transient unread/new-activity count shown by the sidebar row badge.
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasBadge))]
        private int _badge;

        /// <summary>
        /// True only for a count above zero, so a zero or negative count hides the badge.
        /// </summary>
        public bool HasBadge => Badge > 0;

        // Localised title for the module.
        public string DisplayTitle => ModuleTile.LocalizedTitle(Id, Title);

        // Tells bindings to re-read DisplayTitle.
        public void RefreshDisplayTitle() => OnPropertyChanged(nameof(DisplayTitle));

        // Whether this module may be offered on the dashboard settings screen.
        public bool CanPinToDashboard { get; init; }

        // Whether this module is currently pinned to the dashboard.
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(PinTooltip))]
        [NotifyPropertyChangedFor(nameof(PinIconKind))]
        private bool _isOnDashboard;

        /// <summary>
        /// Both pin members derive from IsOnDashboard, whose attributes make bindings re-read them
        /// on every change.
        /// </summary>
        public string PinTooltip => IsOnDashboard ? "Remove from dashboard" : "Add to dashboard";

        public MaterialIconKind PinIconKind => IsOnDashboard
            ? MaterialIconKind.Pin
            : MaterialIconKind.PinOutline;

        // Transient, not serialized: whether this is the currently viewed module.
        [ObservableProperty]
        private bool _isSelected;
    }
}
