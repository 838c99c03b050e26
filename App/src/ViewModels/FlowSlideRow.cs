/*
 * Builds the editable rows of a flow editor and turns them back into save payloads. A row is made
 * either from a stored slide (From) or from a page being added (ForPage); both fill field rows
 * from stored values and page placeholders, then seed the weather condition. Change hooks keep the
 * weather choices consistent: picking a non-temperature kind clears comparison and threshold, and
 * picking temperature fills in a default comparison. ToPayload reads the current state into a
 * dictionary and adds a weather entry only when a condition other than "any" is chosen.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using App.Models;

namespace App.ViewModels;

/// <summary>
/// One field on a page. <see cref="Value"/> is what the flow save
/// writes into the slide values.
/// </summary>
public partial class PageFieldRow : ObservableObject
{
    public string Key { get; }
    /// <summary>
    /// Underscores become spaces, empty pieces from repeated separators are dropped, and each word
    /// gets its first letter upper-cased, so "start__time" reads "Start Time".
    /// </summary>
    public string Label =>
        string.Join(" ", Key.Replace('_', ' ').Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(w => char.ToUpperInvariant(w[0]) + w[1..]));

    [ObservableProperty] private string _value = "";

    public PageFieldRow(string key, string value)
    {
        Key = key;
        Value = value;
    }
}

/// <summary>A line in a flow editor: one slide, either a page or a legacy URL.</summary>
public partial class FlowSlideRow : ObservableObject
{
    /// <summary>
    /// Index 0, "any", is the fallback when a stored kind is blank or unknown.
    /// </summary>
    private static readonly IReadOnlyList<SignageChoice> _weatherKindOptions =
    [
        new("Any weather", "any"),
        new("Sunny", "sunny"),
        new("Rain", "rain"),
        new("Snow", "snow"),
        new("Temperature", "temperature"),
    ];

    /// <summary>
    /// Index 0, "gt", is the default whenever a temperature condition has no comparison yet.
    /// </summary>
    private static readonly IReadOnlyList<SignageChoice> _weatherComparisonOptions =
    [
        new("Above", "gt"),
        new("Below", "lt"),
    ];

    public string Id { get; init; }
    public string? PageId { get; init; }
    public string? MediaUrl { get; init; }

    [ObservableProperty]
    private string _title = "";

    [ObservableProperty]
    private int _durationS = 10;

    [ObservableProperty]
    private SignageChoice? _selectedWeatherKind;

    [ObservableProperty]
    private SignageChoice? _selectedWeatherComparison;

    [ObservableProperty]
    private decimal? _weatherThreshold;

    /// <summary>Page content keyed by placeholder. Empty for media slides.</summary>
    public ObservableCollection<PageFieldRow> Values { get; } = [];

    /// <summary>
    /// Page or media is decided by PageId alone; MediaUrl is not checked.
    /// </summary>
    public bool IsPage => !string.IsNullOrWhiteSpace(PageId);
    public string KindLabel => IsPage ? "Page" : "Media";

    public IReadOnlyList<SignageChoice> WeatherKindOptions => _weatherKindOptions;
    public IReadOnlyList<SignageChoice> WeatherComparisonOptions => _weatherComparisonOptions;
    public bool IsTemperatureCondition => string.Equals(SelectedWeatherKind?.Value, "temperature", StringComparison.OrdinalIgnoreCase);
    public bool HasWeatherCondition => SelectedWeatherKind is not null && !string.Equals(SelectedWeatherKind.Value, "any", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// A comparison other than "lt", null included, reads as above; a threshold of 18 with "gt"
    /// gives "Plays when above 18 °C".
    /// </summary>
    public string WeatherSummary => SelectedWeatherKind?.Value switch
    {
        "sunny" => "Plays when sunny",
        "rain" => "Plays when raining",
        "snow" => "Plays when snowing",
        "temperature" => WeatherThreshold is { } t
            ? $"Plays when {(string.Equals(SelectedWeatherComparison?.Value, "lt", StringComparison.OrdinalIgnoreCase) ? "below" : "above")} {t.ToString("0.#", CultureInfo.InvariantCulture)} °C"
            : "Plays at a set temperature",
        _ => "",
    };

    /// <summary>
    /// The flags and summary are computed properties, so they are raised by hand here after the
    /// comparison and threshold are brought in line with the new kind.
    /// </summary>
    partial void OnSelectedWeatherKindChanged(SignageChoice? value)
    {
        if (IsTemperatureCondition)
        {
            if (SelectedWeatherComparison is null)
                SelectedWeatherComparison = _weatherComparisonOptions[0];
        }
        else
        {
            SelectedWeatherComparison = null;
            WeatherThreshold = null;
        }
        OnPropertyChanged(nameof(IsTemperatureCondition));
        OnPropertyChanged(nameof(HasWeatherCondition));
        OnPropertyChanged(nameof(WeatherSummary));
    }

    partial void OnSelectedWeatherComparisonChanged(SignageChoice? value) => OnPropertyChanged(nameof(WeatherSummary));

    partial void OnWeatherThresholdChanged(decimal? value) => OnPropertyChanged(nameof(WeatherSummary));

    /// <summary>
    /// Returns null for blank text or no case-insensitive match, so callers can fall back with ??.
    /// </summary>
    private static SignageChoice? MatchWeatherChoice(IReadOnlyList<SignageChoice> options, string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        return options.FirstOrDefault(o => string.Equals(o.Value, value, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Setting the kind first runs OnSelectedWeatherKindChanged, which may already pick a default
    /// comparison; the lines after it then put the stored comparison and threshold in place. A null
    /// weather leaves the kind at "any".
    /// </summary>
    private void SeedWeather(SignageSlideWeather? weather)
    {
        SelectedWeatherKind = MatchWeatherChoice(_weatherKindOptions, weather?.Kind) ?? _weatherKindOptions[0];
        if (IsTemperatureCondition)
        {
            SelectedWeatherComparison = MatchWeatherChoice(_weatherComparisonOptions, weather?.Comparison) ?? _weatherComparisonOptions[0];
            WeatherThreshold = weather?.ThresholdC is { } t ? (decimal)t : null;
        }
    }

    /// <summary>
    /// Returns null for blank or "any" so ToPayload leaves out the weather key.
    /// </summary>
    private object? BuildWeatherPayload()
    {
        var kind = SelectedWeatherKind?.Value;
        if (string.IsNullOrWhiteSpace(kind) || string.Equals(kind, "any", StringComparison.OrdinalIgnoreCase))
            return null;
        if (string.Equals(kind, "temperature", StringComparison.OrdinalIgnoreCase))
        {
            // Anything but "lt" is sent as "gt", and a missing threshold is sent as 0.
            var comparison = string.Equals(SelectedWeatherComparison?.Value, "lt", StringComparison.OrdinalIgnoreCase) ? "lt" : "gt";
            return new Dictionary<string, object?>
            {
                ["kind"] = "temperature",
                ["comparison"] = comparison,
                ["threshold_c"] = WeatherThreshold ?? 0m,
            };
        }
        return new Dictionary<string, object?> { ["kind"] = kind };
    }

    /// <summary>
    /// The title falls back from page name to media URL to "Slide"; a duration of zero or less
    /// becomes 10.
    /// </summary>
    public static FlowSlideRow From(SignageSlide slide, IEnumerable<SignagePage> pages)
    {
        // A slide whose page id matches no page keeps its PageId, so it still counts as a page,
        // but gets no placeholder rows.
        var page = slide.PageId is null ? null : pages.FirstOrDefault(p => p.Id == slide.PageId);
        var row = new FlowSlideRow
        {
            Id = slide.Id,
            PageId = slide.PageId,
            MediaUrl = slide.MediaUrl,
            Title = page?.Name ?? slide.MediaUrl ?? "Slide",
            DurationS = slide.DurationS > 0 ? slide.DurationS : 10,
        };
        // Field rows come from the values stored on the slide. A page placeholder with no
        // stored value gets a row prefilled from the page defaults or else empty.
        var overrides = slide.Values ?? [];
        foreach (var kv in overrides)
            row.Values.Add(new PageFieldRow(kv.Key, kv.Value));
        var statics = page?.Placeholders?.Static ?? [];
        // Only placeholders missing from the stored values are added, so stored values win over
        // defaults and come first in the list.
        foreach (var key in statics)
            if (!row.Values.Any(v => v.Key == key))
                row.Values.Add(new PageFieldRow(key,
                    page?.Defaults is not null && page.Defaults.TryGetValue(key, out var def) ? def : ""));
        row.SeedWeather(slide.Weather);
        return row;
    }

    /// <summary>
    /// Builds a row for a newly added page; Id is left unset and every placeholder gets its default
    /// or an empty string.
    /// </summary>
    public static FlowSlideRow ForPage(SignagePage page)
    {
        var row = new FlowSlideRow
        {
            PageId = page.Id,
            Title = page.Name ?? "Page",
            DurationS = 10,
        };
        var statics = page.Placeholders?.Static ?? [];
        foreach (var key in statics)
            row.Values.Add(new PageFieldRow(key,
                page.Defaults is not null && page.Defaults.TryGetValue(key, out var def) ? def : ""));
        // No stored condition, so the kind becomes "any".
        row.SeedWeather(null);
        return row;
    }

    /// <summary>
    /// Base payload for the flow save. <c>values</c> is always a full object
    /// — one entry per field row, empty strings included.
    /// </summary>
    public object ToPayload()
    {
        var payload = new Dictionary<string, object?>
        {
            ["id"] = Id,
            ["duration_s"] = DurationS,
        };
        if (IsPage)
        {
            payload["type"] = "page";
            payload["page_id"] = PageId;
            // Keys must be unique here, since ToDictionary throws on a repeated key; From skips
            // placeholders already present.
            payload["values"] = Values.ToDictionary(v => v.Key, v => v.Value ?? "");
        }
        else
        {
            payload["type"] = "media";
            payload["media_url"] = MediaUrl;
        }

        // The weather key is present only when BuildWeatherPayload returns something.
        var weather = BuildWeatherPayload();
        if (weather is not null) payload["weather"] = weather;

        return payload;
    }
}
