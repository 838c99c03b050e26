/*
 * Groups four asynchronous loader delegates into one value: the device list, stores, zone lists
 * keyed by string, and a single device looked up by a string argument. Each delegate is
 * null-checked once in the constructor and exposed through get-only properties, so the set cannot
 * change after construction.
 */
using System;
using System.Collections.Generic;
using App.Localization;
using App.Models;
using App.Services;
using System.Threading.Tasks;

namespace App.Models;

internal sealed class DeviceListDataRequests
{
    internal DeviceListDataRequests(
        Func<Task<List<DeviceRecord>>> getDevicesAsync,
        Func<Task<List<Store>>> getStoresAsync,
        Func<Task<Dictionary<string, List<ZoneInfo>>>> getZonesByStoreAsync,
        Func<string, Task<DeviceRecord>> getDeviceAsync)
    {
        GetDevicesAsync = getDevicesAsync ?? throw new ArgumentNullException(nameof(getDevicesAsync));
        GetStoresAsync = getStoresAsync ?? throw new ArgumentNullException(nameof(getStoresAsync));
        GetZonesByStoreAsync = getZonesByStoreAsync ?? throw new ArgumentNullException(nameof(getZonesByStoreAsync));
        GetDeviceAsync = getDeviceAsync ?? throw new ArgumentNullException(nameof(getDeviceAsync));
    }

    internal Func<Task<List<DeviceRecord>>> GetDevicesAsync { get; }
    internal Func<Task<List<Store>>> GetStoresAsync { get; }
    internal Func<Task<Dictionary<string, List<ZoneInfo>>>> GetZonesByStoreAsync { get; }
    /// <summary>
    /// This loader takes a string argument, unlike the other three, which take none.
    /// </summary>
    internal Func<string, Task<DeviceRecord>> GetDeviceAsync { get; }
}
