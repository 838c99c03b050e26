using App.Models;

namespace App.Services.Floorplan;

/// <summary>
/// External dependencies of <c>ProductDesignViewModel</c> in one value. Production defaults
/// resolve at call time; tests inject their own behaviour.
/// </summary>
public sealed class ProductDesignServices
{
    /// <summary>The preview bridge; null builds a <see cref="ScriptProductDesignBridge"/>.</summary>
    public IProductDesignBridge? Bridge { get; init; }

    /// <summary>The preview page's theme values.</summary>
    public Func<IReadOnlyDictionary<string, object>> Theme { get; init; } = ThemeCss.Current;

    /// <summary>The editor page's strings (the preview is the floor plan editor page in design mode).</summary>
    public Func<IReadOnlyDictionary<string, string>> EditorStrings { get; init; } =
        FloorplanEditorServices.EditorStringsFromResources;

    /// <summary>The page language, the pseudo-locale mapped to English.</summary>
    public Func<string?> Language { get; init; } = FloorplanEditorServices.CurrentLanguageForPage;

    public Func<TimeSpan, CancellationToken, Task> Delay { get; init; } = Task.Delay;

    /// <summary>The pause between the last design edit and the preview showing it.</summary>
    public TimeSpan Debounce { get; init; } = TimeSpan.FromMilliseconds(300);

    /// <summary>How long an uploaded model may take to be measured.</summary>
    public TimeSpan MeasureTimeout { get; init; } = TimeSpan.FromSeconds(3);

    public TimeSpan MeasurePollInterval { get; init; } = TimeSpan.FromMilliseconds(250);

    /// <summary>How long a leave waits for a host that is still being created.</summary>
    public TimeSpan HostSettleTimeout { get; init; } = TimeSpan.FromSeconds(15);
}
