namespace App.Services.Embedded;

/// <summary>
/// The status event's publish rules, head-neutral:
/// <para>
/// A FIRST FAILING SUBSCRIBER MUST NOT SILENCE THE REST. A raw multicast stops at
/// the first throwing handler, so every subscriber after it would never be told.
/// </para>
/// <para>
/// SUBSCRIBERS ARE INVOKED DIRECTLY ON THE RAISER'S THREAD (never marshalled):
/// subscribers that touch UI marshal themselves.
/// </para>
/// </summary>
public static class EmbeddedStatusEvent
{
    /// <summary>
    /// One invocation per subscriber, in subscription order. A THROWING subscriber
    /// is handed to <paramref name="onSubscriberFailed"/> and then skipped: it must
    /// never abort the delivery to the subscribers after it, nor propagate into its
    /// raiser. A report that throws is not reported again.
    /// </summary>
    public static void Raise(
        EventHandler<EmbeddedHostStatus>? handlers,
        object sender, EmbeddedHostStatus status,
        Action<EmbeddedHostStatus, Exception> onSubscriberFailed)
    {
        ArgumentNullException.ThrowIfNull(status);
        ArgumentNullException.ThrowIfNull(onSubscriberFailed);

        // Checked after the arguments, so a null status or report still throws when nobody
        // subscribed.
        if (handlers is null) return;
        // The invocation list is a snapshot: handlers added or removed during delivery do not
        // change this round.
        foreach (var handler in handlers.GetInvocationList())
        {
            try { ((EventHandler<EmbeddedHostStatus>)handler)(sender, status); }
            catch (Exception ex)
            {
                try { onSubscriberFailed(status, ex); } catch { /* a report that throws is not reported again */ }
            }
        }
    }
}
