/*
 * Shows and edits one user's profile on a user-management detail page. It starts from a
 * directory-listing summary and fills in from the server profile. LoadAsync must run first: it
 * fetches the profile, applies it to the inherited form fields, backfills blanks from the summary,
 * then loads the current scope and starts auto-save. Removal is a header action that opens a
 * confirmation state. ConfirmRemoveAsync calls the API, drops pending edits, reports the removed
 * id through a callback and navigates back. The derived name properties fall back to the summary
 * when the loaded profile has no name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls.Converters;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Material.Icons;
using App.Models;
using App.Navigation;
using App.Services;

namespace App.ViewModels
{
    public partial class UserDetailViewModel : UserProfileFormViewModel,
        global::App.Navigation.IRoutable, global::App.Navigation.IHeaderActionHost
    {
        /// <summary>
        /// Summary handed in by the caller; it supplies the user id, the route title and fallbacks
        /// for every field the profile leaves empty.
        /// </summary>
        private readonly UserProfileShort _userSummary;
        private readonly Action<string>? _onPictureChanged;
        /// <summary>
        /// Receives the removed user's id, only after the API call returned without throwing and
        /// before navigating back.
        /// </summary>
        private readonly Action<string>? _onMembershipRemoved;

        // The delete-user confirmation is a header action that swaps the header into
        // a confirmation state with dedicated Confirm / Cancel commands.
        [ObservableProperty] private string? _errorMessage;
        /// <summary>
        /// Set by AskRemove; cleared by CancelRemove or by a successful confirm. A failed removal
        /// leaves it set, so the error shows in the confirmation state.
        /// </summary>
        [ObservableProperty] private bool _isConfirmingRemove;
        [ObservableProperty] private bool _isRemoving;
        [ObservableProperty] private string? _removeError;
        private HeaderAction? _headerRemoveAction;
        private IReadOnlyList<HeaderAction>? _headerActionList;

        public global::App.Navigation.RouteInfo Route { get; }

        /// <summary>
        /// The summary's initials win whenever FirstName is blank, even if LastName is set:
        /// FirstName "" and LastName "Lee" gives the summary's initials.
        /// </summary>
        public override string Initials =>
            string.IsNullOrWhiteSpace(FirstName) ? _userSummary.Initials : base.Initials;

        /// <summary>
        /// "Unknown User" appears only when the base name is blank and the summary's FullName is
        /// null; an empty FullName is returned as is.
        /// </summary>
        public override string DisplayName =>
            !string.IsNullOrWhiteSpace(base.DisplayName) ? base.DisplayName : _userSummary.FullName ?? "Unknown User";

        public string FullName => DisplayName;

        public UserDetailViewModel(UserProfileShort user, Action<string>? onPictureChanged = null,
            Action<string>? onMembershipRemoved = null) : base()
        {
            _userSummary = user;
            _onPictureChanged = onPictureChanged;
            _onMembershipRemoved = onMembershipRemoved;
            // The route key embeds the user id, so user "42" gets "userDetail:42". The title falls
            // back from FullName to UserName to "User".
            Route = new global::App.Navigation.RouteInfo(
                $"userDetail:{user.UserId}", "userManagement",
                global::App.Navigation.PageType.EntityDetail, global::App.Navigation.HeaderMode.InApp,
                user.FullName ?? user.UserName ?? "User");
        }

        public async Task LoadAsync()
        {
            // With no id nothing loads, IsLoading is never touched and auto-save is not started.
            if (string.IsNullOrEmpty(_userSummary.UserId)) return;

            IsLoading = true;
            ErrorMessage = null;
            try
            {
                // Load the user's profile
                var profile = await ApiService.Instance.GetUserProfileAsync(_userSummary.UserId)
                              ?? new UserProfileDetail { UserId = _userSummary.UserId, OrganizationId = _userSummary.OrganizationId ?? "" };
                // When the API returns null this holds a placeholder profile carrying only the
                // ids, so later code never sees a null profile.
                LoadedProfile = profile;

                PopulateFromServer(() =>
                {
                    UserId = _userSummary.UserId;
                    // The organization comes from the current session, not from the summary or the
                    // profile.
                    OrganizationId = ApiService.Instance.GetOrganizationId();
                    ApplyProfile(profile);

                    // Each field is backfilled only when ApplyProfile left it empty, so server
                    // values always take precedence over the listing.
                    if (string.IsNullOrEmpty(FirstName)) FirstName = _userSummary.FirstName ?? "";
                    if (string.IsNullOrEmpty(LastName)) LastName = _userSummary.LastName ?? "";
                    if (string.IsNullOrEmpty(Email)) Email = _userSummary.Email ?? "";
                    if (string.IsNullOrEmpty(Department)) Department = _userSummary.Department ?? "";
                    if (string.IsNullOrEmpty(WorkStatus)) WorkStatus = _userSummary.WorkStatus ?? "";
                    if (string.IsNullOrEmpty(PersonalPhone)) PersonalPhone = _userSummary.PersonalPhoneNumber ?? "";
                    if (string.IsNullOrEmpty(CompanyPhone)) CompanyPhone = _userSummary.CompanyPhoneNumber ?? "";
                    // Fall back on the directory listing's picture when the profile has none.
                    if (string.IsNullOrEmpty(ProfilePictureUrl)) ProfilePictureUrl = _userSummary.ProfilePictureUrl;
                    // Login email lives on the user's account record (UserName); prefer the directory listing.
                    LoginEmail = _userSummary.UserName ?? Email;

                    // No personal record at all: treat the account-level enabled flag as the fallback.
                    if (profile.PersonalInformation == null)
                        IsActiveUser = _userSummary.IsActive ?? true;
                });

                // These computed properties read the summary and several fields, so they are
                // raised by hand once all fields are in place.
                OnPropertyChanged(nameof(DisplayName));
                OnPropertyChanged(nameof(FullName));
                OnPropertyChanged(nameof(Initials));
                OnPropertyChanged(nameof(ProfilePictureUrl));
                OnPropertyChanged(nameof(HasProfilePicture));
            }
            catch (Exception ex)
            {
                // Returning here skips LoadCurrentScopeAsync and AutoSave.Start, so a failed load
                // does not start auto-save from this method.
                ErrorMessage = "Failed to load user profile: " + ex.Message;
                return;
            }
            finally
            {
                IsLoading = false;
            }

            // Runs after the finally block has cleared IsLoading, so scope loading is not covered
            // by the loading state.
            await LoadCurrentScopeAsync();
            AutoSave.Start();
        }

        protected override void OnProfileSaved(UserProfileDetail saved)
        {
            // The derived name properties follow a name edit at once
            OnPropertyChanged(nameof(DisplayName));
            OnPropertyChanged(nameof(FullName));
            OnPropertyChanged(nameof(Initials));
        }

        protected override void OnProfilePictureChanged(string? url) => _onPictureChanged?.Invoke(url);

        // The modules belong to the user whose detail page this is.
        protected override string? ModulesUserId => TargetUserId;

        /// <summary>
        /// Uses the loaded profile's id once it is available; before that, the summary's id.
        /// </summary>
        private string TargetUserId => LoadedProfile?.UserId ?? _userSummary.UserId;

        private bool IsSelf
        {
            get
            {
                // With nobody signed in this stays null and IsSelf is false. Ids are compared
                // case-insensitively.
                var me = AuthService.Instance.CurrentUser?.UserId;
                return !string.IsNullOrEmpty(me)
                       && string.Equals(me, TargetUserId, System.StringComparison.OrdinalIgnoreCase);
            }
        }

        // Only user managers may remove someone, and never themselves.
        public bool CanRemoveFromOrganization => CanManageUsers && !IsSelf;

        // Names the user being removed.
        public string RemovePrompt =>
            $"Remove “{DisplayName}” from this organization? Their account and any other organizations they belong to are left untouched.";

        // Delegates to the account's permission evaluation.
        public bool CanManageUsers => AuthService.Instance.CanManageUsers;

        [RelayCommand]
        private void AskRemove()
        {
            // The self check runs again at execution time, independent of whether the header
            // action is visible.
            if (IsSelf)
            {
                ErrorMessage = "You cannot remove yourself from the organization.";
                return;
            }
            ErrorMessage = null;
            RemoveError = null;
            // Refreshed before entering confirmation so the prompt carries the name as it is now,
            // after any edits.
            OnPropertyChanged(nameof(RemovePrompt));
            IsConfirmingRemove = true;
        }

        [RelayCommand]
        private void CancelRemove() => IsConfirmingRemove = false;

        [RelayCommand]
        private async Task ConfirmRemoveAsync()
        {
            // Without a target id there is nobody to remove.
            var userId = TargetUserId;
            // TargetUserId falls back to the summary, so this catches a summary with no id as well
            // as an unloaded profile.
            if (string.IsNullOrEmpty(userId))
            {
                RemoveError = "This user's profile has not loaded, so there is nobody to remove. " +
                              "Go back, reload the list and try again.";
                return;
            }

            IsRemoving = true;
            RemoveError = null;
            try
            {
                // The API call comes first; edits are abandoned, the callback fires and navigation
                // happens only if it does not throw.
                await ApiService.Instance.RemoveUserFromOrganizationAsync(userId);
                // Pending edits for the removed user are dropped.
                AbandonProfileEdits();
                _onMembershipRemoved?.Invoke(userId);
                IsConfirmingRemove = false;
                NavigationService.Instance.GoBack();
            }
            catch (Exception ex)
            {
                RemoveError = "Failed to remove user: " + ex.Message;
            }
            finally
            {
                // Cleared on success and failure alike, so the confirm controls never stay stuck
                // in the removing state.
                IsRemoving = false;
            }
        }

        // Built once, on first access.
        public IReadOnlyList<HeaderAction> HeaderActions =>
            _headerActionList ??= BuildHeaderActions();

        private IReadOnlyList<HeaderAction> BuildHeaderActions()
        {
            // IsVisible is read once, when the list is first built; a later change to
            // CanManageUsers or the signed-in user does not update it.
            _headerRemoveAction = new HeaderAction(
                MaterialIconKind.TrashCanOutline, "Remove from organization", AskRemoveCommand)
            {
                IsDestructive = true,
                IsVisible = CanRemoveFromOrganization
            };
            return new List<HeaderAction> { _headerRemoveAction };
        }
    }
}
