using App.Models;

namespace App.Services;

/// <summary>The signed-in user's account deletion request.</summary>
public interface IAccountDeletionService
{
    /// <summary>Null when no request exists.</summary>
    Task<AccountDeletionRequestResponse?> GetAccountDeletionRequestAsync();

    Task<AccountDeletionPreflightResponse> GetAccountDeletionPreflightAsync();

    Task<AccountDeletionRequestResponse> CreateAccountDeletionRequestAsync(CreateAccountDeletionRequest request);

    Task<AccountDeletionRequestResponse> CancelAccountDeletionRequestAsync();
}
