/*
 * Gets device position as a cancellable fresh fix or the last known one, possibly null.
 */
using System.Threading;
using System.Threading.Tasks;

namespace App.Services.DeviceServices;

public interface ILocationService
{
    bool IsSupported { get; }

    Task<GeoPosition?> GetCurrentLocationAsync(CancellationToken ct = default);

    Task<GeoPosition?> GetLastKnownLocationAsync();
}
