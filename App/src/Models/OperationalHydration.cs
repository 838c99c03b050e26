/*
 * Turns the outcome of a dashboard refresh into a display state, adjusts a people-count tile
 * value, and runs refresh operations one at a time. Begin marks loading and clears the error while
 * keeping the previous freshness. Complete builds a fresh state from the number of failed requests
 * and how many of those still had earlier values. The coordinator's single-slot semaphore makes
 * later callers wait for the running operation.
 */
namespace App.Models;

/// <summary>
/// A sanitized dashboard hydration state. Transport exceptions and endpoint
/// diagnostics intentionally never become visual state.
/// </summary>
public readonly record struct OperationalHydrationPresentation(
    bool IsLoading,
    string? ErrorMessage,
    OperationalDataFreshness Freshness,
    string FreshnessMessage)
{
    public static OperationalHydrationPresentation Initial { get; } = new(
        false,
        null,
        OperationalDataFreshness.Unavailable,
        "Operational data has not been verified.");

    public bool HasError => !string.IsNullOrWhiteSpace(ErrorMessage);
    public bool IsStale => Freshness == OperationalDataFreshness.Stale;
}

public static class OperationalHydrationTransitions
{
    public static OperationalHydrationPresentation Begin(OperationalHydrationPresentation current)
    {
        return current with { IsLoading = true, ErrorMessage = null };
    }

    public static OperationalHydrationPresentation Complete(
        int failedRequestCount,
        int staleFailedRequestCount)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(failedRequestCount);
        ArgumentOutOfRangeException.ThrowIfNegative(staleFailedRequestCount);
        if (staleFailedRequestCount > failedRequestCount)
        {
            throw new ArgumentOutOfRangeException(
                nameof(staleFailedRequestCount),
                "Stale failures cannot exceed total failures.");
        }

        if (failedRequestCount == 0)
        {
            return new OperationalHydrationPresentation(
                false,
                null,
                OperationalDataFreshness.Fresh,
                "Operational data is current.");
        }

        // Three failures with one stale gives Stale with the stale message; three failures with
        // none stale gives Unavailable.
        bool hasVerifiedValues = staleFailedRequestCount > 0;
        return new OperationalHydrationPresentation(
            false,
            "Some operational data could not be refreshed.",
            hasVerifiedValues ? OperationalDataFreshness.Stale : OperationalDataFreshness.Unavailable,
            hasVerifiedValues ? "Previously verified values may be stale." : "Affected values are unavailable.");
    }
}

public static class OperationalTileValueProjection
{
    public static int? ApplyPeopleCountDelta(int? currentValue, int delta)
    {
        // Adding in long avoids overflow, and the clamp keeps the count non-negative, so 2 with
        // delta -5 gives 0; an unknown count stays null.
        return currentValue.HasValue
            ? (int)Math.Clamp((long)currentValue.Value + delta, 0, int.MaxValue)
            : null;
    }
}

/// <summary>
/// Serializes view-local kiosk hydration. A new request waits for the active
/// request instead of discarding its own queued result, while the existing
/// per-request generation guard prevents an older page from being committed by
/// a newer one.
/// </summary>
public sealed class OperationalHydrationCoordinator
{
    private readonly SemaphoreSlim _gate = new(1, 1);

    public async Task RunAsync(Func<Task> operation)
    {
        // This overload waits on the gate with no way to cancel.
        await RunAsync(_ => operation(), CancellationToken.None);
    }

    public async Task RunAsync(
        Func<CancellationToken, Task> operation,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(operation);
        // If cancellation fires while waiting, this throws before the try, so the gate is never
        // released without having been taken.
        await _gate.WaitAsync(cancellationToken);
        try
        {
            // Rechecked after the gate is taken so a caller cancelled meanwhile never starts its
            // operation; the finally still releases the gate.
            cancellationToken.ThrowIfCancellationRequested();
            await operation(cancellationToken);
        }
        finally
        {
            _gate.Release();
        }
    }
}
