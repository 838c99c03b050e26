/*
 * Drives the application shell: header and navigation-pane visibility, the drawer's navigation
 * items, the signed-in user's name, initials and avatar, footer messages, and the commands that
 * switch pages or sign out. Whenever NavigationService reports a new page or route, it re-raises
 * change notifications for every header binding and re-highlights the matching nav item. The nav
 * list is rebuilt from the module list of one tracked dashboard, filtered by that dashboard's nav
 * selection, and the shell follows the dashboard's ModuleSelectionChanged and the stored
 * selection's SelectionChanged to keep the list current. Drawer navigation builds a fresh page
 * view model per module id, shows it through Nav and then awaits its LoadAsync, while the
 * dashboard is built once and reused. Sign-out flushes the current page's pending save within a
 * time budget, then clears shell state before returning to the login page.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Svg.Skia;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using App.Helpers;
using App.Models;
using App.Navigation;
using App.Services;
using App.Themes;

namespace App.ViewModels
{
    public partial class MainViewModel : ObservableObject
    {
        // ===== Page shell =====
        // The shell hosts every page; the page and its header mode come from the session
        // NavigationService.

        public NavigationService Nav => NavigationService.Instance;

        /// <summary>
        /// Set once by UpdateLogo from the theme's header asset: an SvgImage for .svg paths, a
        /// Bitmap otherwise, and null when loading throws.
        /// </summary>
        [ObservableProperty] private IImage? _logoSource;

        // True while a navigation is awaiting its target page's first data load.
        [ObservableProperty] private bool _isNavigationLoading;

        // Last navigation failure, shown by the app-level error path.
        [ObservableProperty] private string? _navigationErrorMessage;

        // Signed-in user's profile image shown in the shell header.
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasProfilePicture))]
        private string? _profilePictureUrl;

        /// <summary>
        /// Null, empty and whitespace URLs all count as no picture; NotifyPropertyChangedFor
        /// re-raises this whenever ProfilePictureUrl changes.
        /// </summary>
        public bool HasProfilePicture => !string.IsNullOrWhiteSpace(ProfilePictureUrl);

        // The shell's own avatar URL, and a version counter that busts caches after a
        // replacement upload under an unchanged URL.
        private string? _shellAvatarUrl;
        /// <summary>
        /// Starts at 0 and is only ever incremented, by ShellAvatarReplaced. Once it is non-zero,
        /// every URL ApplyShellAvatar produces carries the v= suffix, including URLs set later
        /// through SetShellAvatar.
        /// </summary>
        private int _avatarVersion;

        /// <summary>
        /// Upper bound SignOutAsync waits for the current page's flush before it carries on with
        /// sign-out.
        /// </summary>
        private static readonly TimeSpan SignOutFlushBudget = TimeSpan.FromSeconds(5);

        // Header gating: hidden on the login page and whenever the active header mode is Hidden.
        public bool ShowHeader
            => Nav.CurrentPage is not LoginViewModel
               && Nav.ActiveHeaderMode != HeaderMode.Hidden;

        /// <summary>
        /// Read by ShowHamburger; it has no backing field, so the Nav.PropertyChanged handler
        /// raises its notification by hand.
        /// </summary>
        public bool IsDashboardMode => Nav.ActiveHeaderMode == HeaderMode.Dashboard;

        // The hamburger shows in dashboard mode while the nav pane is not visible.
        public bool ShowHamburger
            => IsDashboardMode && !ShowNavPane;

        /// <summary>
        /// Depends on ShowHeader, so the pane stays hidden on the login page and in Hidden header
        /// mode even when Nav.IsPaneVisible is true.
        /// </summary>
        public bool ShowNavPane => ShowHeader && Nav.IsPaneVisible;
        /// <summary>
        /// Falls back to an empty array both when the page is not an IHeaderActionHost and when its
        /// HeaderActions is null, so bindings never see null.
        /// </summary>
        public IReadOnlyList<HeaderAction> HeaderActions
            => (Nav.CurrentPage as IHeaderActionHost)?.HeaderActions ?? Array.Empty<HeaderAction>();

        // Bound by the header "Saving… / Saved ✓ / Failed ⚠ / Retry" indicator; null hides it.
        public AutoSaveStatus? CurrentAutoSave
            => (Nav.CurrentPage as IAutoSaveHost)?.AutoSave.Status;

        // ===== App shell =====

        [ObservableProperty] private string _appTitle = "";
        [ObservableProperty] private string _userName = "";
        [ObservableProperty] private string _userRole = "";
        /// <summary>
        /// "?" is the placeholder whenever no user is signed in, and also what GetInitials returns
        /// when no name or email is usable.
        /// </summary>
        [ObservableProperty] private string _userInitials = "?";

        /// <summary>
        /// Rebuilt in full by PopulateNavItems and emptied on sign-out; UpdateSelectedNavItem marks
        /// at most one entry as selected.
        /// </summary>
        public ObservableCollection<NavItem> NavItems { get; } = new();

        // === Footer messages ===
        [ObservableProperty] private string _lastMessage = "";
        /// <summary>
        /// Stays null until the first UpdateLastMessage and then holds local time.
        /// </summary>
        [ObservableProperty] private DateTime? _lastMessageTime;

        // NFC, notifications and pending invitations: each a self-contained view model that
        // owns its own state and commands; the shell binds to them through these properties.
        public NfcScanViewModel Nfc { get; } = new();
        /// <summary>
        /// Created with the shell and never replaced, so bindings to it stay valid for the shell's
        /// lifetime.
        /// </summary>
        public NotificationBannerViewModel NotificationBanner { get; } = new();

        // The signed-in user's pending invitations.
        public PendingInvitationsViewModel PendingInvitations { get; } = new();

        /// <summary>
        /// The constructor wires the event handlers that keep the shell in step with invitations,
        /// language, navigation and dashboard changes, then takes the logo and title from the theme
        /// current at construction.
        /// </summary>
        public MainViewModel()
        {
            // Accepting an invitation leads to a fresh profile read through OnInvitationAccepted.
            PendingInvitations.InvitationAccepted += OnInvitationAccepted;

            // Nav item titles are localized; refresh them when the language changes.
            Localization.Localizer.Instance.LanguageChanged += (_, _) =>
            {
                // LanguageChanged can arrive on any thread, while NavItems is bound to the UI. The
                // refresh therefore runs inline on the UI thread and is posted to it otherwise.
                if (Avalonia.Threading.Dispatcher.UIThread.CheckAccess()) RefreshNavItemTitles();
                else Avalonia.Threading.Dispatcher.UIThread.Post(RefreshNavItemTitles);
            };

            // Recompute header-derived properties whenever the current page changes. The header mode,
            // pane visibility and the actions themselves all live on the page, so a page switch
            // needs to refresh every binding that reads them.
            Nav.PropertyChanged += (_, e) =>
            {
                // A change to either the page or the route counts as a page switch.
                if (e.PropertyName is nameof(NavigationService.CurrentPage)
                                  or nameof(NavigationService.CurrentRoute))
                {
                    // Only a different dashboard instance is adopted. The previous one stops
                    // polling, so at most the tracked dashboard keeps polling, and the new one's
                    // selection events start driving the nav list.
                    if (Nav.CurrentPage is DashboardViewModel dashboard && _dashboardViewModel != dashboard)
                    {
                        _dashboardViewModel?.StopPolling();
                        _dashboardViewModel = dashboard;
                        TrackDashboardSelection(dashboard);
                    }

                    // These properties are computed from Nav and have no backing fields, so
                    // CommunityToolkit cannot raise their notifications; each must be raised here
                    // or its binding goes stale.
                    OnPropertyChanged(nameof(ShowHeader));
                    OnPropertyChanged(nameof(ShowNavPane));
                    OnPropertyChanged(nameof(IsDashboardMode));
                    OnPropertyChanged(nameof(ShowHamburger));
                    OnPropertyChanged(nameof(HeaderActions));
                    OnPropertyChanged(nameof(CurrentAutoSave));
                    // Keeps the drawer highlight on the item that matches the new page.
                    UpdateSelectedNavItem();
                }
                // A display-mode change leaves the page and header mode as they are, so only the
                // pane and hamburger bindings are refreshed.
                if (e.PropertyName is nameof(NavigationService.DisplayMode))
                {
                    OnPropertyChanged(nameof(ShowNavPane));
                    OnPropertyChanged(nameof(ShowHamburger));
                }
            };

            // Logo and title are read once here; nothing in this class reacts to a later theme
            // change.
            var theme = ThemeManager.Instance.CurrentTheme;
            UpdateLogo(theme);
            AppTitle = theme.DisplayName;
        }

        /// <summary>
        /// Re-localizes titles in place without rebuilding the list, so selection and pin flags
        /// survive a language switch.
        /// </summary>
        private void RefreshNavItemTitles()
        {
            foreach (NavItem item in NavItems)
            {
                item.RefreshDisplayTitle();
            }
        }

        /// <summary>
        /// Rebuilds the drawer in a fixed order: Dashboard first, then operational modules in the
        /// order DashboardModuleClassifier gives, then nav-only modules in input order, and Debug
        /// Log last. It also passes the module list to SignalRRefreshService, and it ends by
        /// re-applying the highlight because Clear drops every IsSelected flag.
        /// </summary>
        public void PopulateNavItems(IEnumerable<ModuleTile> allModules)
        {
            // Materialises the sequence once, because it is enumerated three times: by
            // SetAvailableModules and by both filter passes.
            var moduleList = allModules as IList<ModuleTile> ?? allModules.ToList();
            NavItems.Clear();
            // Called after Clear and before the items are re-added, so the refresh service
            // receives the full list, including disabled and unselected modules.
            SignalRRefreshService.SetAvailableModules(moduleList);

            // Prefers the tracked dashboard, and falls back to the stored instance when nothing is
            // tracked.
            DashboardViewModel? dashboard = _trackedDashboard ?? _dashboardViewModel;
            // With no dashboard the set is empty, so no item is marked IsOnDashboard. Ordinal
            // comparison means ids differing only in case count as different.
            var onDashboard = dashboard?.SelectedModuleIds
                .ToHashSet(StringComparer.Ordinal)
                ?? new HashSet<string>(StringComparer.Ordinal);

            // The drawer mirrors the dashboard's nav selection rather than the whole catalogue.
            // Null outside pane mode: every module counts as added then.
            var inPane = dashboard?.NavSelectedModuleIds is { } ids
                ? new HashSet<string>(ids, StringComparer.Ordinal)
                : null;
            // Example: with a nav selection of {"alarms"}, only a tile with Id "alarms" passes;
            // with no nav selection (inPane null), every tile passes.
            bool isAdded(string moduleId) => inPane == null || inPane.Contains(moduleId);

            NavItems.Add(new NavItem
            {
                Id = "dashboard",
                Title = "Dashboard",
                IconKind = Material.Icons.MaterialIconKind.ViewDashboard
            });

            // Disabled, nav-only and IsAdd tiles are excluded here; nav-only tiles get their own
            // pass below.
            foreach (var t in DashboardModuleClassifier.OrderOperational(
                         moduleList.Where(t => t.Enabled && !t.IsNavOnly && !t.IsAdd && isAdded(t.Id))))
            {
                NavItems.Add(new NavItem
                {
                    Id = t.Id,
                    Title = t.Title,
                    IconKind = t.IconKind,
                    Badge = t.Badge,
                    CanPinToDashboard = true,
                    IsOnDashboard = onDashboard.Contains(t.Id)
                });
            }

            // Nav-only modules follow the operational block, in the order of the incoming list,
            // without the classifier's ordering.
            foreach (var t in moduleList.Where(t => t.IsNavOnly && t.Enabled && isAdded(t.Id)))
            {
                NavItems.Add(new NavItem
                {
                    Id = t.Id,
                    Title = t.Title,
                    IconKind = t.IconKind,
                    Badge = t.Badge,
                    CanPinToDashboard = true,
                    IsOnDashboard = onDashboard.Contains(t.Id)
                });
            }

            // Debug Log is a fixed entry, not a module tile.
            NavItems.Add(new NavItem
            {
                Id = "debugLog",
                Title = "Debug Log",
                IconKind = Material.Icons.MaterialIconKind.BugOutline
            });

            // Needed because every item above was created with IsSelected unset.
            UpdateSelectedNavItem();
        }

        /// <summary>
        /// The dashboard instance GoToDashboardAsync reuses. It is null before the first build and
        /// after sign-out, and ToggleDashboardPinAsync refuses to act while it is null.
        /// </summary>
        private DashboardViewModel? _dashboardViewModel;

        // The dashboard whose module selection the nav menu follows.
        private DashboardViewModel? _trackedDashboard;

        /// <summary>
        /// Whether the shell listens to the stored module selection; only while a dashboard is tracked.
        /// </summary>
        private bool _subscribedToStoredSelection;

        /// <summary>
        /// Moves the ModuleSelectionChanged subscription from the old dashboard to the new one, and
        /// holds the stored-selection subscription only while some dashboard is tracked. The flag
        /// ensures the stored handler is never added twice or removed when it was never added;
        /// passing null detaches both.
        /// </summary>
        private void TrackDashboardSelection(DashboardViewModel? dashboard)
        {
            // Tracking the same instance again returns early, so its handler is not attached a
            // second time.
            if (ReferenceEquals(_trackedDashboard, dashboard)) return;

            if (_trackedDashboard != null)
                _trackedDashboard.ModuleSelectionChanged -= OnDashboardModuleSelectionChanged;

            _trackedDashboard = dashboard;

            if (_trackedDashboard != null)
                _trackedDashboard.ModuleSelectionChanged += OnDashboardModuleSelectionChanged;

            bool wantsStored = _trackedDashboard != null;
            // The stored subscription is touched only on the transition between tracking something
            // and tracking nothing.
            if (wantsStored == _subscribedToStoredSelection) return;

            if (wantsStored)
                DashboardModuleSelection.Instance.SelectionChanged += OnStoredModuleSelectionChanged;
            else
                DashboardModuleSelection.Instance.SelectionChanged -= OnStoredModuleSelectionChanged;
            _subscribedToStoredSelection = wantsStored;
        }

        private void OnStoredModuleSelectionChanged(object? sender, EventArgs e)
        {
            // Only while a dashboard exists; a saved selection must not create one.
            var dashboard = _trackedDashboard ?? _dashboardViewModel;
            // With no dashboard the event is ignored, so a saved selection never leads the shell
            // to build a dashboard.
            if (dashboard == null) return;

            // Fire-and-forget is acceptable because ReloadDashboardSelectionAsync catches
            // everything itself, so the discarded task cannot fault unobserved.
            _ = ReloadDashboardSelectionAsync(dashboard);
        }

        private static async System.Threading.Tasks.Task ReloadDashboardSelectionAsync(DashboardViewModel dashboard)
        {
            try
            {
                // A reload that changes the selection presumably surfaces through
                // ModuleSelectionChanged, which rebuilds the nav list.
                await dashboard.ReloadSelectionAsync();
            }
            catch (ObjectDisposedException)
            {
                // The dashboard was torn down while the reload was in flight; nothing to refresh.
            }
            catch (Exception ex)
            {
                // Any other failure is logged, not rethrown, because nothing awaits this task.
                AppLog.Instance.Error("Shell", "Refreshing the dashboard after a module change failed", ex);
            }
        }

        /// <summary>
        /// Uses the raising dashboard's modules, falling back to the stored instance when the
        /// sender is not a DashboardViewModel; either way the nav list is rebuilt on the UI thread.
        /// </summary>
        private void OnDashboardModuleSelectionChanged(object? sender, EventArgs e)
        {
            var source = sender as DashboardViewModel ?? _dashboardViewModel;
            if (source == null) return;

            // Runs inline when already on the UI thread, so NavItems updates before the event
            // returns; otherwise the rebuild is posted and happens later.
            if (Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
            {
                PopulateNavItems(source.AllModules);
            }
            else
            {
                Avalonia.Threading.Dispatcher.UIThread.Post(() => PopulateNavItems(source.AllModules));
            }
        }

        /// <summary>
        /// Exposed as ToggleDashboardPinCommand; the generated name drops the Async suffix.
        /// </summary>
        [RelayCommand]
        private async Task ToggleDashboardPinAsync(NavItem? item)
        {
            // Fixed entries (Dashboard, Debug Log) are created without CanPinToDashboard, so they
            // are ignored here.
            if (item == null || !item.CanPinToDashboard) return;

            // Uses the built dashboard, not the tracked one, so pinning needs GoToDashboardAsync
            // to have run at least once since sign-in.
            var dashboard = _dashboardViewModel;
            if (dashboard == null)
            {
                NavigationErrorMessage = "Open the dashboard once before changing what is on it.";
                return;
            }

            if (!dashboard.CanChangeSelection)
            {
                NavigationErrorMessage = "Your dashboard cannot be changed until it has loaded.";
                return;
            }

            // Whatever error text comes back is shown as is; a null result clears any earlier
            // message.
            var error = await dashboard.ToggleModuleAsync(item.Id);
            // The flag is re-read from the dashboard rather than flipped, so a failed toggle
            // leaves the item showing the real state.
            item.IsOnDashboard = dashboard.SelectedModuleIds.Contains(item.Id, StringComparer.Ordinal);
            NavigationErrorMessage = error;
        }

        /// <summary>
        /// The flag is cleared in finally, so it drops even when the operation throws, and the
        /// exception still reaches the caller. Calls are not counted: with two overlapping
        /// operations, the first to finish clears the flag.
        /// </summary>
        public async Task TrackNavigationLoadAsync(Func<Task> operation)
        {
            IsNavigationLoading = true;
            try
            {
                await operation();
            }
            finally
            {
                IsNavigationLoading = false;
            }
        }

        /// <summary>
        /// A null user resets every shell field, the avatar and the pending invitations; a real
        /// user fills them and starts an avatar load without awaiting it.
        /// </summary>
        public void UpdateUserProfile(B2CUserInfo? user)
        {
            if (user == null)
            {
                UserName = "";
                UserRole = "";
                UserInitials = "?";
                SetShellAvatar(null);
                PendingInvitations.Clear();
                return;
            }

            UserName = user.FriendlyName;
            // The role is always "User" here, whatever the account data holds.
            UserRole = "User";
            UserInitials = GetInitials(user);
            // Not awaited, so the name and initials appear at once and the avatar follows when the
            // profile read completes.
            _ = LoadShellAvatarAsync(user.UserId);
        }

        private async Task LoadShellAvatarAsync(string? userId)
        {
            // Blank ids skip both reads, so neither the avatar nor the organization names are
            // loaded.
            if (string.IsNullOrWhiteSpace(userId)) return;

            // Two independent reads, and a failure in one must not cost the other.
            try
            {
                // A null profile gives SetShellAvatar(null), which clears the header picture.
                var profile = await ApiService.Instance.GetUserProfileAsync(userId);
                SetShellAvatar(profile?.ProfilePictureUrl);
                // Runs only after a successful profile read; if GetUserProfileAsync throws, the
                // invitations are left as they were.
                PendingInvitations.ApplyProfile(userId, profile);
            }
            catch (Exception ex)
            {
                // Only the message is logged, and execution continues to the organization read.
                AppLog.Instance.Warn("Shell", $"Could not read the profile picture: {ex.Message}");
            }

            // Organization names for the pending invitations are resolved here, once.
            try { PendingInvitations.ApplyOrganizationNames(await ApiService.Instance.GetOrganizationsAsync()); }
            catch (Exception ex)
            {
                // On failure the invitations keep whatever organization names they already had.
                AppLog.Instance.Warn("Shell", $"Could not resolve organization names: {ex.Message}");
            }
        }

        // Accepting an invitation creates a membership, so the profile (and its picture) is
        // read again for the current user.
        private void OnInvitationAccepted()
        {
            // Reads the current user at event time, and ignores the event when nobody is signed
            // in.
            var userId = AuthService.Instance.CurrentUser?.UserId;
            if (string.IsNullOrWhiteSpace(userId)) return;
            _ = LoadShellAvatarAsync(userId);
        }

        /// <summary>The shell's own avatar: just its URL. See <see cref="_shellAvatarUrl"/>.</summary>
        public void SetShellAvatar(string? url)
        {
            // An unchanged URL is a no-op, even when the image behind it changed;
            // ShellAvatarReplaced handles that case.
            if (string.Equals(_shellAvatarUrl, url, StringComparison.Ordinal)) return;
            _shellAvatarUrl = url;
            ApplyShellAvatar();
        }

        /// <summary>
        /// The avatar's contents changed under a possibly unchanged URL (a replacement upload):
        /// drop both cached pictures and bump the version so the header URL changes too.
        /// </summary>
        public void ShellAvatarReplaced(string? url)
        {
            // Both the old and the new URL are invalidated, so no stale image survives when the
            // URL stays the same or changes.
            AvatarImage.Invalidate(_shellAvatarUrl);
            AvatarImage.Invalidate(url);
            _shellAvatarUrl = url;
            // Changing the version changes the bound URL even for the same address, so the header
            // reloads the image.
            _avatarVersion++;
            ApplyShellAvatar();
        }

        private void ApplyShellAvatar()
        {
            // Example: with URL "a.png" and version 2 the binding gets "a.png?v=2"; with
            // "a.png?size=64" it gets "a.png?size=64&v=2"; with version 0 the URL is used
            // unchanged; a blank URL gives null.
            ProfilePictureUrl = string.IsNullOrWhiteSpace(_shellAvatarUrl)
                ? null
                : _avatarVersion == 0
                    ? _shellAvatarUrl
                    : _shellAvatarUrl + (_shellAvatarUrl.Contains('?') ? '&' : '?') + "v=" + _avatarVersion;
        }

        /// <summary>
        /// Checks in order: first and last name, then display name, then email. Example: "mia" and
        /// "ng" give "MN"; with a name missing, a display name "Bo" gives "BO"; failing both, an
        /// email "x@y" gives "X@".
        /// </summary>
        private static string GetInitials(B2CUserInfo user)
        {
            if (!string.IsNullOrWhiteSpace(user.FirstName) && !string.IsNullOrWhiteSpace(user.LastName))
            {
                // ToUpper uses the current culture, so the result can vary with the UI language.
                return ($"{user.FirstName[0]}{user.LastName[0]}").ToUpper();
            }
            // A single-character display name is skipped and the email is tried instead.
            if (!string.IsNullOrWhiteSpace(user.DisplayName) && user.DisplayName.Length >= 2)
            {
                return user.DisplayName[..2].ToUpper();
            }
            if (!string.IsNullOrWhiteSpace(user.Email) && user.Email.Length >= 2)
            {
                return user.Email[..2].ToUpper();
            }
            return "?";
        }

        /// <summary>
        /// Maps the current page type to a nav item id. Detail and editor pages reuse their
        /// parent's id so the parent stays highlighted, and an unmapped page gives null, which
        /// clears every highlight.
        /// </summary>
        private void UpdateSelectedNavItem()
        {
            var activeId = Nav.CurrentPage switch
            {
                DashboardViewModel => "dashboard",
                MyProfileViewModel => "myProfile",
                UserManagementViewModel => "userManagement",
                UserDetailViewModel => "userManagement",   // drilled-in detail page shares admin highlight
                StoreModeViewModel => "storeMode",
                VisitorManagerViewModel => "personManager",
                VisitorDetailViewModel => "personManager",   // drilled-in detail page shares person highlight
                VisitorDocumentDetailViewModel => "personManager",   // and so does the document beneath it
                TasksViewModel => "taskManager",
                TicketsViewModel => "tickets",
                TicketDetailViewModel => "tickets",          // and so does its detail page
                AlarmsViewModel => "alarms",
                ClientsViewModel => "clients",
                TemperatureViewModel => "temperature",
                ExitGatesViewModel => "exitGates",
                PerimeterProtectionViewModel => "perimeterProtection",
                DevicesViewModel => "deviceManager",
                DeviceDetailViewModel => "deviceManager",    // drilled-in detail page shares device highlight
                AccessControlViewModel => "accessRights",
                HardwareTestViewModel => "hardwareTest",
                ProductManagerViewModel => "productManager",
                ProductTypeEditorViewModel => "productManager",     // drilled-in editor page
                ProductDesignViewModel => "productManager",
                TagDetailViewModel => "productManager",
                LayoutEditorViewModel => "deviceManager",            // the editors share the
                PageEditorViewModel => "deviceManager",              // Device Manager highlight
                PolicyEditorViewModel => "deviceManager",
                DebugLogViewModel => "debugLog",
                FloorplanViewModel => "floorplan",
                _ => null
            };
            // Matching ignores case, so "myProfile" also selects an item whose Id is "myprofile";
            // a null id matches no item.
            var selected = NavItems.FirstOrDefault(item =>
                string.Equals(item.Id, activeId, StringComparison.OrdinalIgnoreCase));
            // Every item is rewritten, which leaves at most one selected.
            foreach (var item in NavItems)
            {
                item.IsSelected = item == selected;
            }
        }

        private void UpdateLogo(ITheme theme)
        {
            try
            {
                var uri = new System.Uri(theme.HeaderLogoAssetPath);
                // The extension alone decides between the SVG and bitmap paths.
                if (theme.HeaderLogoAssetPath.EndsWith(".svg", StringComparison.OrdinalIgnoreCase))
                {
                    // The whole SVG text is read, then the stream and reader are disposed before
                    // the image is used.
                    using var stream = AssetLoader.Open(uri);
                    using var reader = new StreamReader(stream);
                    var source = SvgSource.LoadFromSvg(reader.ReadToEnd());
                    LogoSource = new SvgImage { Source = source };
                }
                else
                {
                    LogoSource = new Bitmap(AssetLoader.Open(uri));
                }
            }
            catch
            {
                // Any failure, from a bad path, a missing asset or unreadable content, leaves the
                // header without a logo rather than failing construction.
                LogoSource = null;
            }
        }

        /// <summary>
        /// Exposed as GoToDashboardCommand. Nav.IsLeaveHeld receives a callback that re-runs this
        /// method once the current page's edit is settled.
        /// </summary>
        [RelayCommand]
        private async Task GoToDashboardAsync()
        {
            // Closes the drawer before the leave check, so it closes even when navigation is held.
            Nav.IsDrawerOpen = false;

            // A held navigation resumes once the current page's edit is saved or discarded.
            if (Nav.IsLeaveHeld(() => _ = GoToDashboardAsync())) return;

            // Reuse the live dashboard rather than constructing a new one.
            if (Nav.CurrentPage is DashboardViewModel current)
            {
                // Adopts the page's instance in case it differs from the stored one.
                _dashboardViewModel = current;
                TrackDashboardSelection(current);
                return;
            }

            // Must be read before the assignment below, which makes the field non-null.
            bool firstBuild = _dashboardViewModel == null;
            var dashboard = _dashboardViewModel ?? new DashboardViewModel();
            _dashboardViewModel = dashboard;
            TrackDashboardSelection(dashboard);

            // NavigateToRoot is called on every visit except when the dashboard is already
            // showing.
            Nav.NavigateToRoot(dashboard, "Dashboard");

            // Only the FIRST navigation here builds the dashboard; a loaded instance is
            // reused as-is.
            if (!firstBuild)
                return;

            // The loading flag covers the navigation load and the nav rebuild; widget data loads
            // after the flag is cleared.
            await TrackNavigationLoadAsync(async () =>
            {
                await dashboard.LoadNavigationAsync();
                PopulateNavItems(dashboard.AllModules);
            });
            // Runs only on the first build; later visits keep the widget data already loaded.
            await dashboard.LoadWidgetDataAsync();
        }

        /// <summary>
        /// AllowConcurrentExecutions keeps the command enabled while a previous navigation is still
        /// loading, so another item can be chosen mid-load.
        /// </summary>
        [RelayCommand(AllowConcurrentExecutions = true)]
        private async Task NavItemNavigateAsync(NavItem item)
        {
            // Dashboard goes through GoToDashboardAsync so the instance is reused rather than
            // rebuilt.
            if (item.Id == "dashboard")
            {
                await GoToDashboardAsync();
                return;
            }

            // Only auto-close the drawer when it is not docked in expanded mode.
            if (Nav.DisplayMode != NavDisplayMode.Expanded)
                Nav.IsDrawerOpen = false;

            // Passes the item id straight through, so ids from PopulateNavItems must appear in
            // DrawerNavigateAsync's switch.
            await DrawerNavigateAsync(item.Id);
        }

        [RelayCommand]
        private async Task DrawerNavigateAsync(string moduleId)
        {
            // A docked expanded pane stays open; every other mode closes the drawer.
            if (Nav.DisplayMode != NavDisplayMode.Expanded)
                Nav.IsDrawerOpen = false;

            // Guarded here, the funnel that drawer navigation runs through
            // (NavItemNavigateAsync delegates to it).
            if (Nav.IsLeaveHeld(() => _ = DrawerNavigateAsync(moduleId))) return;

            // Ids match case-sensitively, with an all-lowercase and a camelCase spelling accepted
            // for many entries. Example: "storeMode" and "storemode" both open StoreModeViewModel,
            // while "StoreMode" falls through to a PlaceholderViewModel.
            ObservableObject vm = moduleId switch
            {
                "myprofile" or "myProfile" => new MyProfileViewModel(),
                "usermanagement" or "userManagement" => new UserManagementViewModel(),
                "storemode" or "storeMode" => new StoreModeViewModel(),
                "persons" or "personManager" => new VisitorManagerViewModel(),
                "tasks" or "taskManager" => new TasksViewModel(),
                "tickets" => new TicketsViewModel(),
                "alarms" => new AlarmsViewModel(),
                "clients" => new ClientsViewModel(),
                "temperature" => new TemperatureViewModel(),
                "exitgates" or "exitGates" => new ExitGatesViewModel(),
                "perimeterprotection" or "perimeterProtection" => new PerimeterProtectionViewModel(),
                "devices" or "deviceManager" => new DevicesViewModel(),
                "accesscontrol" or "accessRights" => new AccessControlViewModel(),
                "hardwaretest" or "hardwareTest" => new HardwareTestViewModel(),
                "productmanager" or "productManager" => new ProductManagerViewModel(),
                "datamanager" or "dataManager" => new DataManagerViewModel(),
                "floorplan" => new FloorplanViewModel(),
                "debuglog" or "debugLog" => new DebugLogViewModel(),
                "customermanager" or "customerManager" => new CustomerManagerViewModel(),
                "cctv" => new CctvViewModel(),
                "suppliers" => new SuppliersViewModel(),
                "shop" => new ShopViewModel(),
                "safes" => new SafesViewModel(),
                "deliveries" => new DeliveriesViewModel(),
                "locks" => new LocksViewModel(),
                "employee" => new EmployeeViewModel(),
                "userprofiles" or "userProfiles" => new PersonsViewModel(),
                _ => new PlaceholderViewModel(moduleId)
            };

            // Must stay in step with the switch above; an unknown id becomes its own title, next
            // to the placeholder page.
            string title = moduleId switch
            {
                "myprofile" or "myProfile" => "My Profile",
                "usermanagement" or "userManagement" => "User Management",
                "storemode" or "storeMode" => "Store Mode",
                "persons" or "personManager" => "Visitor Manager",
                "tasks" or "taskManager" => "Tasks",
                "tickets" => "Tickets",
                "alarms" => "Alarms",
                "clients" => "People Counting",
                "temperature" => "Temperature",
                "exitgates" or "exitGates" => "Exit Gates",
                "perimeterprotection" or "perimeterProtection" => "Perimeter Protection",
                "devices" or "deviceManager" => "Device Manager",
                "accesscontrol" or "accessRights" => "Access Control",
                "hardwaretest" or "hardwareTest" => "Hardware Test",
                "productmanager" or "productManager" => "Product Manager",
                "datamanager" or "dataManager" => "Data Manager",
                "floorplan" => "Floorplan",
                "debuglog" or "debugLog" => "Debug Log",
                "customermanager" or "customerManager" => "Customer Manager",
                "cctv" => "CCTV",
                "suppliers" => "Suppliers",
                "shop" => "Shop",
                "safes" => "Safes",
                "deliveries" => "Deliveries",
                "locks" => "Locks",
                "employee" => "Employee",
                "userprofiles" or "userProfiles" => "Persons",
                _ => moduleId
            };

            // The page is shown before its data loads, and this load is not wrapped in
            // TrackNavigationLoadAsync, so IsNavigationLoading stays false for drawer pages.
            Nav.NavigateTo(vm, title);

            // Trigger async data load for the newly navigated page
            switch (vm)
            {
                // Each branch awaits LoadAsync on the new page, and any exception propagates to
                // the command.
                case MyProfileViewModel profile:
                    await profile.LoadAsync();
                    break;
                case UserManagementViewModel admin:
                    await admin.LoadAsync();
                    break;
                case StoreModeViewModel store:
                    await store.LoadAsync();
                    break;
                case VisitorManagerViewModel persons:
                    await persons.LoadAsync();
                    break;
                case TasksViewModel tasks:
                    await tasks.LoadAsync();
                    break;
                case TicketsViewModel tickets:
                    await tickets.LoadAsync();
                    break;
                case AlarmsViewModel alarms:
                    await alarms.LoadAsync();
                    break;
                case ClientsViewModel clients:
                    await clients.LoadAsync();
                    break;
                case TemperatureViewModel rack:
                    await rack.LoadAsync();
                    break;
                case ExitGatesViewModel gates:
                    await gates.LoadAsync();
                    break;
                case PerimeterProtectionViewModel perimeter:
                    await perimeter.LoadAsync();
                    break;
                case DevicesViewModel devices:
                    await devices.LoadAsync();
                    break;
                case AccessControlViewModel access:
                    await access.LoadAsync();
                    break;
                case HardwareTestViewModel hardwareTest:
                    await hardwareTest.LoadAsync();
                    break;
                case ProductManagerViewModel product:
                    await product.LoadAsync();
                    break;
                case DataManagerViewModel data:
                    await data.LoadAsync();
                    break;
                case FloorplanViewModel floorplan:
                    await floorplan.LoadAsync();
                    break;
                case DebugLogViewModel debugLog:
                    await debugLog.LoadAsync();
                    break;
                case CustomerManagerViewModel customers:
                    await customers.LoadAsync();
                    break;
                case CctvViewModel cctv:
                    await cctv.LoadAsync();
                    break;
                case SuppliersViewModel suppliers:
                    await suppliers.LoadAsync();
                    break;
                case ShopViewModel shop:
                    await shop.LoadAsync();
                    break;
                case SafesViewModel safes:
                    await safes.LoadAsync();
                    break;
                case DeliveriesViewModel deliveries:
                    await deliveries.LoadAsync();
                    break;
                case LocksViewModel locks:
                    await locks.LoadAsync();
                    break;
                case EmployeeViewModel employee:
                    await employee.LoadAsync();
                    break;
                case PersonsViewModel people:
                    await people.LoadAsync();
                    break;
                    // PlaceholderViewModel has nothing to load.
            }
        }

        /// <summary>
        /// Exposed as SignOutCommand. The order matters: flush the page's save, stop polling,
        /// detach selection events, clear shell state, sign out, then show the login page.
        /// </summary>
        [RelayCommand]
        private async Task SignOutAsync()
        {
            Nav.IsDrawerOpen = false;

            // Saving is the page's job: flush its pending edit first.
            var flush = Nav.FlushCurrentPageAsync();
            // WhenAny does not cancel the flush: when the budget wins, the save keeps running in
            // the background. A faulted flush also wins the race without throwing here.
            if (await Task.WhenAny(flush, Task.Delay(SignOutFlushBudget)) != flush)
            {
                // Never wait indefinitely on a hung request: sign-out must always complete.
                AppLog.Instance.Error("AutoSave", "Signed out before the page's pending save finished; the change may not have been stored.");
            }

            // Stops the dashboard's polling before the instance is dropped.
            _dashboardViewModel?.StopPolling();
            // Drop the selection subscription first, or a stored-selection change
            // would reach a torn-down shell and trigger a dashboard reload.
            TrackDashboardSelection(null);
            // Clearing the instance makes the next GoToDashboardAsync build and load a fresh
            // dashboard for the next user.
            _dashboardViewModel = null;
            // Emptying the list leaves no module items from the previous account.
            NavItems.Clear();
            UserName = "";
            UserRole = "";
            UserInitials = "?";

            // Runs after local state is cleared, so the shell already shows an empty user while
            // sign-out is awaited.
            await AuthService.Instance.SignOutAsync(true, "drawer");

            // NavigateToRoot with the login page; ShowHeader turns false for LoginViewModel.
            Nav.NavigateToRoot(new LoginViewModel(), "");
        }
        public void UpdateLastMessage(string message)
        {
            LastMessage = message;
            // Local time, stamped when the message is set.
            LastMessageTime = DateTime.Now;
        }

        /// <summary>
        /// Example: source "Nfc" and content "ok" produce the footer text "[Nfc] ok".
        /// </summary>
        public void ReceiveMessage(string source, string content)
        {
            UpdateLastMessage($"[{source}] {content}");
        }

        /// <summary>
        /// Raised only by SendPing; handlers run synchronously on the invoking thread, and with no
        /// subscribers nothing happens.
        /// </summary>
        public event EventHandler? OnPingRequested;

        /// <summary>
        /// Exposed as SendPingCommand.
        /// </summary>
        [RelayCommand]
        private void SendPing() => OnPingRequested?.Invoke(this, EventArgs.Empty);
    }
}
