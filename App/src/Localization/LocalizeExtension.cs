using Avalonia.Data;

namespace App.Localization;

/// <summary>
/// <c>{loc:Localize Key}</c>: a one-way binding to <see cref="Localizer"/>'s entry for the key,
/// so the text follows language changes.
/// </summary>
public sealed class LocalizeExtension
{
    public LocalizeExtension() { }

    public LocalizeExtension(string key) => Key = key;

    public string Key { get; set; } = "";

    public Binding ProvideValue(IServiceProvider serviceProvider) =>
        new($"[{Key}]") { Source = Localizer.Instance, Mode = BindingMode.OneWay };
}
