namespace App.Services;

/// <summary>
/// Reads the command-line switches the app understands: <c>--theme</c>, <c>--language</c> and
/// <c>--backend</c>, each as <c>--name=value</c> or <c>--name value</c>. Unknown arguments are ignored.
/// </summary>
public static class StartupArguments
{
    public static void Apply(string[]? args)
    {
        if (args is null) return;

        for (var i = 0; i < args.Length; i++)
        {
            var arg = args[i];
            if (string.IsNullOrWhiteSpace(arg) || !arg.StartsWith("--", StringComparison.Ordinal))
                continue;

            string name;
            string? value;
            var eq = arg.IndexOf('=');
            if (eq >= 0)
            {
                name = arg[..eq];
                value = arg[(eq + 1)..];
            }
            else
            {
                name = arg;
                // The space form takes the next argument unless it is itself a switch.
                value = i + 1 < args.Length && !args[i + 1].StartsWith("--", StringComparison.Ordinal)
                    ? args[++i]
                    : null;
            }

            value = value?.Trim();
            if (string.IsNullOrEmpty(value)) continue;

            switch (name.ToLowerInvariant())
            {
                case "--theme":
                    App.RequestedThemeId = value;
                    break;
                case "--language":
                    App.RequestedLanguage = value;
                    break;
                case "--backend":
                    if (Uri.TryCreate(value, UriKind.Absolute, out var baseUrl))
                        BackendRedirectHandler.BaseUrl = baseUrl;
                    break;
            }
        }
    }
}
