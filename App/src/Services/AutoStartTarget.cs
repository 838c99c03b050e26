using System.Text.RegularExpressions;

namespace App.Services;

/// <summary>
/// Which executable the login entry should point at after an update.
/// </summary>
/// <remarks>
/// The running process is unreliable as that answer: an entry written for one release can
/// still name an older file, which never updates again, because a current launcher only looks
/// for files strictly <i>newer</i> than the one it launched. This picks the newest released
/// file of the same family, so a login whose entry is already wrong still converges on its own.
/// </remarks>
public static class AutoStartTarget
{
    // {brand}-{version} then the optional Velopack architecture suffix the filter preserved.
    // Dots only in the version: this regex reads the *file name* a browser saved, and a name with
    // a date stamped on it ("velmeto-3.0.31-beta-20260709-win-x64.exe") would otherwise
    // parse its version as 20260709 — a fabricated release that outbids the real one.
    private static readonly Regex VersionedName = new(
        @"^(?<brand>.+?)-(?<version>\d+\.\d+\.\d+(?:\.\d+)?)(?<arch>(?:-[A-Za-z0-9_]+)?-[A-Za-z0-9_]+)?\.exe$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    // An unversioned name — the unpacked target, or <c>velmeto.exe</c> when the entry
    // was written without its version. Kept separate from the versioned pattern so the shapes
    // stay distinct instead of trying to satisfy both through a merged optional group.
    private static readonly Regex BareName = new(
        @"^(?<brand>.+?)(?<arch>-[A-Za-z0-9_]+)?\.exe$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    // Files shipped by other programs use words ("readme", "setup") rather than an
    // architecture token, so a stray file in the folder cannot qualify as the same family.
    private static readonly string[] KnownArchitectures = ["-arm64", "-x64"];

    /// <summary>A file read as a released build of the app.</summary>
    public readonly record struct ReleasedExecutable(
        string Brand,
        Version? Version,
        string Architecture);

    /// <summary>
    /// Reads a file name as a released build: brand, version and architecture when it is
    /// versioned; otherwise an unversioned build, whose whole name is the brand unless it ends
    /// in a known architecture. <c>null</c> when the name is blank or not an executable.
    /// </summary>
    public static ReleasedExecutable? Parse(string? fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName))
            return null;

        // The versioned shape is tried first: "velmeto-3.0.31-x64.exe" reads as brand "velmeto",
        // version 3.0.31 and architecture "-x64".
        var versioned = VersionedName.Match(fileName);
        // A version component too large for an int fails TryParse, and the name is then read as
        // unversioned.
        if (versioned.Success && Version.TryParse(versioned.Groups["version"].Value, out var version))
            return new ReleasedExecutable(versioned.Groups["brand"].Value, Normalize(version), versioned.Groups["arch"].Value);

        var bare = BareName.Match(fileName);
        if (!bare.Success)
            return null;

        var architecture = bare.Groups["arch"].Value;
        // An unrecognised suffix stays part of the brand, so "tool-helper.exe" becomes brand
        // "tool-helper" with no architecture. The four characters removed are the extension in any
        // letter case, since the pattern ignores case.
        if (!KnownArchitectures.Contains(architecture, StringComparer.OrdinalIgnoreCase))
            return new ReleasedExecutable(fileName.Substring(0, fileName.Length - 4), null, "");

        // "velmeto-arm64.exe" reads as brand "velmeto" and architecture "-arm64".
        return new ReleasedExecutable(bare.Groups["brand"].Value, null, architecture);
    }

    /// <summary>
    /// One running copy answers "which file did we replace"; two release folders — a user
    /// keeping <c>velmeto-3.0.30</c> beside <c>velmeto-3.0.31</c> is the ordinary
    /// case — answer <i>which one do I launch</i>. This is that answer: the highest version of
    /// the same family, or the file as it was named when nothing newer is found.
    /// </summary>
    /// <param name="runningFileName">The running executable's name, e.g. <c>velmeto-3.0.31-win-x64.exe</c>.</param>
    /// <param name="runningVersion">Its version, however the caller learned it.</param>
    /// <param name="fileNamesInFolder">Every file name in that folder.</param>
    public static string Choose(
        string runningFileName,
        Version? runningVersion,
        IEnumerable<string> fileNamesInFolder)
    {
        var running = Parse(runningFileName);
        // A name that doesn't parse is returned as given.
        if (running is null)
            return runningFileName;

        // When the caller supplies a version, it overrides the one in the file name.
        var version = runningVersion is null ? running.Value.Version : Normalize(runningVersion);
        var best = runningFileName;
        var bestVersion = version;

        // A null list is treated as empty.
        foreach (var name in fileNamesInFolder ?? Enumerable.Empty<string>())
        {
            var candidate = Parse(name);
            // Unversioned files never win. The family is brand plus architecture, compared
            // case-insensitively, so an -x64 build never switches to -arm64.
            if (candidate is not { Version: { } candidateVersion } || !SameFamily(candidate.Value, running.Value))
                continue;

            // Only a strictly newer version replaces the current pick.
            if (bestVersion is not null && candidateVersion <= bestVersion)
                continue;

            // A tie keeps the earlier pick, so the running file beats an equal version. With no
            // known running version, the first versioned family member is taken and later ones
            // must beat it. Running 3.0.30 beside 3.0.31 and 3.0.30 picks 3.0.31.
            best = name;
            bestVersion = candidateVersion;
        }

        return best;
    }

    /// <summary>
    /// The Run-value name an item gets. It used to be hard-coded to <c>"UniversalApp"</c> — the
    /// name the very first build happened to use — so a second brand's login entry collided with
    /// the first one's and <c>RePoint</c> overwrote whichever launcher had retired last.
    /// </summary>
    public static string ValueName(string runningFileName)
    {
        var parsed = Parse(runningFileName);
        // Parse always yields a non-empty brand when it succeeds, so the fallback name is used
        // only for a blank name or one that doesn't end in .exe.
        return string.IsNullOrEmpty(parsed?.Brand)
            ? "UniversalApp"
            : parsed!.Value.Brand;
    }

    /// <summary>
    /// Whether a Run value is an older entry of this brand — one named after a versioned file
    /// of it rather than after the brand — that the repair should replace.
    /// </summary>
    public static bool IsSupersededValueName(string? valueName, string runningFileName)
    {
        if (string.IsNullOrWhiteSpace(valueName))
            return false;

        var current = ValueName(runningFileName);
        if (string.Equals(valueName, current, StringComparison.OrdinalIgnoreCase))
            return false;

        // Run values carry no extension, so ".exe" is appended before parsing. With current
        // "velmeto", "velmeto-3.0.30" is superseded, while "velmeto", an unversioned
        // "velmeto-old" and "normetia-1.0.0" are not.
        return Parse(valueName + ".exe") is { } parsed
            && parsed.Version is not null
            && string.Equals(parsed.Brand, current, StringComparison.OrdinalIgnoreCase);
    }

    private static bool SameFamily(ReleasedExecutable candidate, ReleasedExecutable running) =>
        string.Equals(candidate.Brand, running.Brand, StringComparison.OrdinalIgnoreCase)
            && string.Equals(candidate.Architecture, running.Architecture, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Parsing "3.0.31" leaves Revision at -1, which sorts below 3.0.31.0. Clamping negative
    /// components to 0 makes the two compare equal.
    /// </summary>
    private static Version Normalize(Version version) => new(
        version.Major < 0 ? 0 : version.Major,
        version.Minor < 0 ? 0 : version.Minor,
        version.Build < 0 ? 0 : version.Build,
        version.Revision < 0 ? 0 : version.Revision);
}
