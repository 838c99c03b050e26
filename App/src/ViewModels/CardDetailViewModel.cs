/*
 * Shows one customer's card and drives its lifecycle actions through the API. The constructor
 * copies the card's fields into observable properties. The Can* gates are computed from Status and
 * re-announced whenever it changes, so the available actions follow each server reply. Activate,
 * Block, Unblock, ReportLost and Return all go through RunAsync, which applies the returned status
 * and passes the updated card to the manager. Replace takes two steps: the first call shows a
 * form, and the second validates it, issues the replacement, hands it to the manager and navigates
 * back.
 */
using System;
using System.Threading.Tasks;
using App.Models;
using App.Navigation;
using App.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace App.ViewModels
{
    public partial class CardDetailViewModel : ObservableObject, IRoutable
    {
        public RouteInfo Route { get; } = new(
            routeKey: "cardDetail",
            parentRouteKey: "customerManager",
            pageType: PageType.EntityDetail,
            headerMode: HeaderMode.InApp,
            title: "Card");

        private readonly CustomerManagerViewModel _manager;   // may be null in tests
        private readonly string _customerId;
        private readonly string _cardId;
        private readonly string _originalType;

        [ObservableProperty] private string _cardNumber = "";
        [ObservableProperty] private string? _cardType = "";
        [ObservableProperty] private string _status = "";
        [ObservableProperty] private string _expiresAt = "";
        [ObservableProperty] private string _issuedAt = "";

        [ObservableProperty] private bool _showReplaceForm;
        [ObservableProperty] private string _replaceCardNumber = "";
        [ObservableProperty] private string _replaceUid = "";

        [ObservableProperty] private string? _errorMessage;
        [ObservableProperty] private bool _isBusy;

        public CardDetailViewModel(CustomerManagerViewModel manager, CardDto card)
        {
            _manager = manager;
            _customerId = card.CustomerId;
            _cardId = card.Id;
            // A blank or whitespace Type falls back to "accessCard", so the replacement request
            // always carries a non-empty type; for example, a Type of "  " yields "accessCard".
            _originalType = string.IsNullOrWhiteSpace(card.Type) ? "accessCard" : card.Type!;
            CardNumber = card.CardNumber ?? "";
            CardType = card.CardType;
            Status = card.Status;
            ExpiresAt = card.ExpiresAt ?? "";
            IssuedAt = card.IssuedAt ?? "";
        }

        /// <summary>
        /// The Can* properties are computed and have no change notification of their own. Without
        /// these calls, bindings to them would keep stale values after an action changes Status.
        /// </summary>
        partial void OnStatusChanged(string value)
        {
            OnPropertyChanged(nameof(CanActivate));
            OnPropertyChanged(nameof(CanBlock));
            OnPropertyChanged(nameof(CanUnblock));
            OnPropertyChanged(nameof(CanReportLost));
            OnPropertyChanged(nameof(CanReturn));
            OnPropertyChanged(nameof(CanReplace));
        }

        // ---- Lifecycle-state gates (server authoritative; these only drive UI) ----
        public bool CanActivate => Status == "pendingActivation";
        public bool CanBlock => Status == "active";
        public bool CanUnblock => Status == "blocked";
        /// <summary>
        /// If the status is "lost", only CanReplace is true, and a status not listed here enables
        /// none of the gates.
        /// </summary>
        public bool CanReportLost => Status is "active" or "pendingActivation" or "blocked";
        public bool CanReturn => Status is "active" or "blocked" or "pendingActivation";
        public bool CanReplace => Status is "lost" or "blocked";

        /// <summary>
        /// One busy/result pattern for every lifecycle action: show busy, clear the error,
        /// apply the returned state (or the error message), then refresh the list beneath.
        /// </summary>
        private async Task RunAsync(Func<Task<CardDto>> action, string what)
        {
            IsBusy = true;
            // Clearing the error before the call stops an earlier failure message from lingering
            // after a success.
            ErrorMessage = null;
            try
            {
                var updated = await action();
                // Only Status is taken from the returned card, so the other displayed fields keep
                // their constructor values.
                Status = updated.Status;
                _manager?.ApplyUpdatedCard(updated);
            }
            catch (Exception ex)
            {
                // On failure Status is not touched and the gates stay as they were. The user sees
                // a friendly message while the full exception goes to the log.
                ErrorMessage = CreateFormHelpers.ToUserMessage(ex, what);
                AppLog.Instance.Error(nameof(CardDetailViewModel), $"{what} failed: {ex}");
            }
            finally
            {
                IsBusy = false;
            }
        }

        [RelayCommand]
        private Task Activate() => RunAsync(() => ApiService.Instance.ActivateCardAsync(_customerId, _cardId), "activate card");

        [RelayCommand]
        private Task Block() => RunAsync(() => ApiService.Instance.BlockCardAsync(_customerId, _cardId), "block card");

        [RelayCommand]
        private Task Unblock() => RunAsync(() => ApiService.Instance.UnblockCardAsync(_customerId, _cardId), "unblock card");

        [RelayCommand]
        private Task ReportLost() => RunAsync(() => ApiService.Instance.ReportLostCardAsync(_customerId, _cardId), "report card lost");

        [RelayCommand]
        private Task Return() => RunAsync(() => ApiService.Instance.ReturnCardAsync(_customerId, _cardId), "return card");

        [RelayCommand]
        private async Task Replace()
        {
            // The first invocation only sets ShowReplaceForm and returns without contacting the
            // API.
            if (!ShowReplaceForm)
            {
                // First tap reveals the form; lost/blocked → replacement-capable card.
                ShowReplaceForm = true;
                return;
            }

            // This check runs before IsBusy is set, so a missing number shows an error with no
            // busy state. A blank UID is allowed and is sent as null.
            if (string.IsNullOrWhiteSpace(ReplaceCardNumber))
            {
                ErrorMessage = "Enter the new card number.";
                return;
            }

            IsBusy = true;
            ErrorMessage = null;
            try
            {
                var request = new IssueCardRequestDto
                {
                    CardNumber = ReplaceCardNumber.Trim(),
                    Uid = string.IsNullOrWhiteSpace(ReplaceUid) ? null : ReplaceUid.Trim(),
                    Type = _originalType,   // replacement keeps the original card type
                };
                var replacement = await ApiService.Instance.ReplaceCardAsync(_customerId, _cardId, request);
                // Unlike RunAsync, this path does not update the current card's Status. GoBack is
                // reached only if ReplaceCardAsync succeeds, so on failure the form stays open and
                // shows the error.
                _manager?.RegisterCreatedCard(replacement);
                // Return to the list, which now holds the replacement card.
                NavigationService.Instance.GoBack();
            }
            catch (Exception ex)
            {
                ErrorMessage = CreateFormHelpers.ToUserMessage(ex, "replace card");
                AppLog.Instance.Error(nameof(CardDetailViewModel), $"Replace failed: {ex}");
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Back navigates away without any API call and leaves any unsubmitted replacement input
        /// behind.
        /// </summary>
        [RelayCommand]
        private void Back() => NavigationService.Instance.GoBack();
    }
}
