using System.Text;

namespace App.Services;

/// <summary>
/// Builds the command a launcher writes into <c>HKCU\...\Run</c> to bring the app back at
/// login — the executable the in-app updater just made current, plus the theme and language
/// the user was last using.
/// </summary>
/// <remarks>
/// Pure and Windows-free: the launcher's registry I/O stays with the launcher, and the
/// command's shape — the part a test actually pins — stays here.
///
/// <para><b>Why the registry is repointed at all.</b> Every <c>-win-*</c> build is a
/// self-contained single file, and the updater moves the running one aside before writing its
/// replacement — so the process dies and comes back under a <i>new</i> path and version. Enable
/// Auto Start registers the path at the time; unless the entry is rewritten when that process
/// is established, the next login relaunches the executable the update just deleted and nothing
/// happens — the exact failure this feature exists to remove.</para>
/// </remarks>
public static class AutoStartCommand
{
    // A switch value is across the launcher-to-app boundary, so it is the one thing handled as
    // data rather than as an argument the shell might still split or re-quote.
    private const int MaxSwitchValueLength = 64;

    /// <summary>
    /// The Run value that launches <paramref name="executablePath"/>, quoted, followed by the
    /// theme and language switches whose values pass <see cref="IsPlainSwitchValue"/>.
    /// </summary>
    /// <param name="executablePath">The executable the login will launch.</param>
    /// <param name="themeId">
    /// An installed theme id to apply first (so the login window is never mis-themed),
    /// or <c>null</c> to leave the saved theme alone.
    /// </param>
    /// <param name="language">
    /// A language code, or <c>null</c>.
    /// </param>
    public static string For(string executablePath, string? themeId = null, string? language = null)
    {
        // A null, empty or whitespace-only path throws, since there is no executable to fall back
        // to.
        if (string.IsNullOrWhiteSpace(executablePath))
            throw new ArgumentException("An auto-start command needs the path of the executable to launch.", nameof(executablePath));

        // The path is always quoted, so spaces survive: For(@"C:\A B\app.exe", "dark", "en-US")
        // gives "C:\A B\app.exe" --theme dark --language en-US, with the path in quotes.
        var command = new StringBuilder()
            .Append('"').Append(executablePath.Trim()).Append('"');
        // Theme comes before language. A value that fails the check is left out entirely, never
        // escaped.
        AppendSwitch(command, "--theme", themeId);
        AppendSwitch(command, "--language", language);

        return command.ToString();
    }

    /// <summary>
    /// Whether <paramref name="value"/> is short and every character is one of
    /// <c>{A-Za-z0-9-_.}</c> — and therefore needs no quoting against any shell, and no
    /// escaping against the code path that routes the switch. Exposed so tests pin the rule,
    /// and the launcher duplicates it to parse its own command line.
    /// </summary>
    public static bool IsPlainSwitchValue(string? value)
    {
        // The value is trimmed first, so " dark " passes and is written as dark. A value of 65
        // characters after trimming is rejected.
        var trimmed = value?.Trim();
        if (string.IsNullOrEmpty(trimmed) || trimmed.Length > MaxSwitchValueLength)
            return false;

        // Regex-free and culture-free, so the launcher can reproduce it exactly without
        // dragging ICU into the app.
        return trimmed.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_');
    }

    private static void AppendSwitch(StringBuilder command, string name, string? value)
    {
        if (!IsPlainSwitchValue(value))
            return;
        // value is non-null here because IsPlainSwitchValue rejects null.
        command.Append(' ').Append(name).Append(' ').Append(value!.Trim());
    }
}
