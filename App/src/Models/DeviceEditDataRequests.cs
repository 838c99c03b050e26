/*
 * Holds three asynchronous loader delegates, for device type configurations, stores and zone lists
 * keyed by string, in one value. The constructor checks each delegate for null before storing it,
 * and the properties are get-only, so a consumer can invoke any of them without a null check.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using App.Localization;
using App.Models;
using App.Services;
using System.Threading.Tasks;

namespace App.Models;

internal sealed class DeviceEditDataRequests
{
    internal DeviceEditDataRequests(
        Func<Task<List<DeviceTypeData>>> getDeviceTypeConfigurationsAsync,
        Func<Task<List<Store>>> getStoresAsync,
        Func<Task<Dictionary<string, List<ZoneInfo>>>> getZonesByStoreAsync)
    {
        // A null delegate throws here, naming the parameter, so no instance exists with a missing
        // loader.
        GetDeviceTypeConfigurationsAsync = getDeviceTypeConfigurationsAsync
            ?? throw new ArgumentNullException(nameof(getDeviceTypeConfigurationsAsync));
        GetStoresAsync = getStoresAsync ?? throw new ArgumentNullException(nameof(getStoresAsync));
        GetZonesByStoreAsync = getZonesByStoreAsync ?? throw new ArgumentNullException(nameof(getZonesByStoreAsync));
    }

    internal Func<Task<List<DeviceTypeData>>> GetDeviceTypeConfigurationsAsync { get; }
    internal Func<Task<List<Store>>> GetStoresAsync { get; }
    internal Func<Task<Dictionary<string, List<ZoneInfo>>>> GetZonesByStoreAsync { get; }
}
