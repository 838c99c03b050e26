/*
 * Request record wrapping a read-only list of organization resolution entries.
 */
using System.Collections.Generic;

namespace App.Models;

public sealed record CreateAccountDeletionRequest(IReadOnlyList<AccountDeletionOrganizationResolutionRequest> OrganizationResolutions);
