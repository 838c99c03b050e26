using System;
using System.Text.RegularExpressions;

namespace App.Services.Embedded;

/// <summary>
/// Recognises and absorbs the late <see cref="NullReferenceException"/> that
/// <c>AvaloniaWebView.WebView.NavigateToString</c> raises when the embedded browser is
/// removed before it finished starting.
///
/// <para>Recognition looks at the first non-empty frame of the stack trace only: the
/// race is recognised when that frame is the package's own <c>NavigateToString</c>
/// body (or its async state machine). A stack whose top frame is any other code
/// passes through.</para>
/// </summary>
public static partial class WebViewDetachGuard
{
    /// <summary>
    /// Only the start of the frame is anchored, so the parameter list and any file or line suffix
    /// are ignored. The second branch is the compiler-generated state machine of an async
    /// NavigateToString.
    /// </summary>
    [GeneratedRegex(@"^at AvaloniaWebView\.WebView\.(?:NavigateToString\(|<NavigateToString>d__\d+\.MoveNext\()")]
    private static partial Regex TopFrame();

    /// <summary>
    /// Whether <paramref name="exception"/> is the in-flight navigation dereferencing a
    /// member its WebView just lost — the detach race's signature.
    /// </summary>
    public static bool IsDetachRace(Exception? exception)
    {
        if (exception is not NullReferenceException) return false;
        var stack = exception.StackTrace;
        if (string.IsNullOrEmpty(stack)) return false;

        // The first own frame, whichever line-ending the trace arrived with.
        foreach (var raw in stack.Split('\n'))
        {
            // Trim drops the frame's leading indentation and the '\r' left by CRLF traces, so the
            // ^ anchor sees "at" first.
            var frame = raw.Trim();
            if (frame.Length == 0) continue;
            // Returns on the first non-empty frame. A NullReferenceException thrown deeper, inside
            // something NavigateToString calls, has a different top frame and is not absorbed.
            return TopFrame().IsMatch(frame);
        }
        return false;
    }

    /// <summary>
    /// Absorbs the race with one logged line.
    /// Returns whether <paramref name="exception"/> was the detach race.
    /// </summary>
    public static bool TryAbsorb(Exception? exception, Action<string>? log = null)
    {
        if (!IsDetachRace(exception)) return false;
        // A throwing log must not turn an absorbed race back into a failure, so the verdict is
        // already fixed here.
        try
        {
            (log ?? DefaultLog).Invoke(
                "The embedded browser was removed before it finished starting; the late "
                + "NullReferenceException from AvaloniaWebView.WebView.NavigateToString was absorbed.");
        }
        catch
        {
            // The log is best-effort; the absorption has already been decided.
        }
        return true;
    }

    /// <summary>
    /// Absorbs the race <i>and</i> marks the delivered fault handled.
    /// Returns <paramref name="exception"/>'s race verdict (<see cref="TryAbsorb"/>'s).
    /// </summary>
    public static bool Absorb(Exception? exception, Action markHandled, Action<string>? log = null)
    {
        // Checked before the race test, so a null markHandled throws even for an unrelated
        // exception.
        ArgumentNullException.ThrowIfNull(markHandled);
        if (!TryAbsorb(exception, log)) return false;
        // Runs only for the recognised race; any other fault is left unhandled.
        markHandled();
        return true;
    }

    private static void DefaultLog(string message) => AppLog.Instance.Warn("WebView", message);
}
