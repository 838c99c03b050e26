/*
 * Row types for a draft editor's lists of materials, environmental impacts, documents, end-of-life
 * options, compliance and certification names, and suppliers. Each derives from an
 * ObservableObject base. The toolkit's source generator turns every [ObservableProperty] field
 * into a public property that raises change notifications, so bound editors update as values are
 * typed.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace App.ViewModels
{
    public abstract partial class DppRow : ObservableObject
    {
        // Unknown fields are kept here so they round-trip unchanged.
        public Dictionary<string, JsonElement> Extras { get; set; } = new();
    }

    public sealed partial class DppMaterialRow : DppRow
    {
        /// <summary>
        /// The generator drops the leading underscore and capitalises the next letter, so this
        /// field surfaces as Type; the same rule names every property in these rows.
        /// </summary>
        [ObservableProperty] private string? _type;
        /// <summary>
        /// Nullable, so a proportion that was never entered stays distinct from zero.
        /// </summary>
        [ObservableProperty] private double? _proportion;
        [ObservableProperty] private string? _hazardousSubstances;
    }

    public sealed partial class DppEnvironmentalImpactRow : DppRow
    {
        [ObservableProperty] private string? _type;
        [ObservableProperty] private string? _description;
        [ObservableProperty] private string? _value;
        [ObservableProperty] private string? _unit;
    }

    public sealed partial class DppDocumentRow : DppRow
    {
        [ObservableProperty] private string? _type;
        [ObservableProperty] private string? _title;
        /// <summary>
        /// Held as free text; nothing here checks that it is a well-formed link.
        /// </summary>
        [ObservableProperty] private string? _url;
        [ObservableProperty] private string? _language;
    }

    public sealed partial class DppEndOfLifeOptionRow : DppRow
    {
        [ObservableProperty] private string? _type;
        [ObservableProperty] private string? _description;
    }

    public sealed partial class DppNamedItemRow : DppRow
    {
        /// <summary>
        /// Both fields are nullable, so a row can carry either name, both or neither.
        /// </summary>
        [ObservableProperty] private string? _complianceName;
        [ObservableProperty] private string? _certificationName;
    }

    public sealed partial class DppSupplierRow : DppRow
    {
        [ObservableProperty] private string? _name;
        [ObservableProperty] private string? _certificationStatus;
    }
}
