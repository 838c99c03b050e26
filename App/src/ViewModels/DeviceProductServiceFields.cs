using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using App.Models;
using CommunityToolkit.Mvvm.ComponentModel;

namespace App.ViewModels;

/// <summary>
/// "Product and Service" fields edited by this form:
/// device_general_info.serialNumber, device_general_info.installedAt, and
/// device_metadata.Product_and_Service.serviceContractInfo.contractId / contractLevel /
/// expirationDate. The dates round-trip as YYYY-MM-DD, midnight UTC.
/// </summary>
public partial class DeviceProductServiceFields : ObservableObject
{
    [ObservableProperty] private string _serialNumber = "";

    [ObservableProperty] private bool _hasInstalledAt;
    /// <summary>
    /// Holds a date even while HasInstalledAt is off; Fingerprint and InstalledAtValue ignore it
    /// then.
    /// </summary>
    [ObservableProperty] private DateTimeOffset _installedAt = DateTimeOffset.Now;

    [ObservableProperty] private string _contractId = "";
    [ObservableProperty] private string _contractLevel = "";

    [ObservableProperty] private bool _hasContractExpiration;
    /// <summary>
    /// Starts one year ahead; only read once HasContractExpiration is on.
    /// </summary>
    [ObservableProperty] private DateTimeOffset _contractExpiration = DateTimeOffset.Now.AddYears(1);

    /// <summary>Seeds the form from a website device row.</summary>
    public void Load(DeviceRecord device)
    {
        ArgumentNullException.ThrowIfNull(device);
        // Null becomes "" so Trim in Fingerprint and the value getters cannot hit null.
        SerialNumber = device.SerialNumber ?? "";

        // A bare date parses as midnight at the local offset, and AsDate keeps only its calendar
        // day, so the same day goes back out at midnight UTC. Text that is not a date throws here,
        // after SerialNumber is already set.
        var installed = ParseDate(device.InstalledAt);
        HasInstalledAt = installed != null;
        // Left untouched when there is no stored date, so the picker keeps its previous or default
        // value.
        if (installed != null) InstalledAt = installed.Value;

        // A missing, non-object or non-string contract value loads as an empty box.
        ContractId = ContractField(device, "contractId") ?? "";
        ContractLevel = ContractField(device, "contractLevel") ?? "";
        var expiration = ParseDate(ContractField(device, "expirationDate"));
        HasContractExpiration = expiration != null;
        // As with the install date, no stored expiry keeps the picker's prior value.
        if (expiration != null) ContractExpiration = expiration.Value;
    }

    /// <summary>
    /// Comparable fingerprint of the form's current values.
    /// Built from each property's own text, not the formatted patch.
    /// </summary>
    public string Fingerprint() => string.Join("\x1f",
        SerialNumber.Trim(),
        HasInstalledAt ? InstalledAt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : "",
        ContractId.Trim(),
        ContractLevel.Trim(),
        HasContractExpiration ? ContractExpiration.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : "");

    /// <summary>The serial number; <c>null</c> when empty.</summary>
    public string? SerialNumberValue =>
        string.IsNullOrWhiteSpace(SerialNumber) ? null : SerialNumber.Trim();

    /// <summary>The purchase date; <c>null</c> when 'has date' is off.</summary>
    public DateTimeOffset? InstalledAtValue =>
        HasInstalledAt ? AsDate(InstalledAt) : null;

    /// <summary>
    /// The service contract as provided (empty parts set to null), or <c>null</c> when all three
    /// parts are empty.
    /// </summary>
    public object? ServiceContractInfoValue =>
        string.IsNullOrWhiteSpace(ContractId) && string.IsNullOrWhiteSpace(ContractLevel) && !HasContractExpiration
            ? null
            : new
            {
                contractId = string.IsNullOrWhiteSpace(ContractId) ? null : ContractId.Trim(),
                contractLevel = string.IsNullOrWhiteSpace(ContractLevel) ? null : ContractLevel.Trim(),
                expirationDate = HasContractExpiration ? AsDate(ContractExpiration) : (DateTimeOffset?)null
            };

    /// <summary>
    /// Field name → value pairs for the update body. Keys and values mirror the properties above.
    /// Keys compare case-insensitively. Built on demand.
    /// </summary>
    public IReadOnlyDictionary<string, object?> ToFields() =>
        new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
        {
            ["serialNumber"] = SerialNumberValue,
            ["installedAt"] = InstalledAtValue,
            ["serviceContractInfo"] = ServiceContractInfoValue
        };

    /// <summary>UTC midnight of the selected date.</summary>
    private static DateTimeOffset AsDate(DateTimeOffset picked) =>
        new DateTimeOffset(picked.Date, TimeSpan.Zero);

    /// <summary>Parses a stored YYYY-MM-DD (or full DateTime) string; null if empty. Throws if not a valid date.</summary>
    private static DateTimeOffset? ParseDate(string? stored) =>
        string.IsNullOrWhiteSpace(stored)
            ? null
            : DateTimeOffset.Parse(stored, CultureInfo.InvariantCulture);

    /// <summary>The string <paramref name="field"/> from the device's <c>serviceContractInfo</c>, or null if absent.</summary>
    private static string? ContractField(DeviceRecord device, string field)
    {
        // Any other shape, including a JSON null or a number, counts as absent.
        if (device.ServiceContractInfo is not JsonElement info || info.ValueKind != JsonValueKind.Object ||
            !info.TryGetProperty(field, out JsonElement value) || value.ValueKind != JsonValueKind.String)
            return null;
        return value.GetString();
    }
}
