using System.Threading;
using System.Threading.Tasks;

namespace App.Services.DeviceServices;

/// <summary>No-op <see cref="ILocationService"/> for design / unsupported platforms.</summary>
public sealed class NullLocationService : ILocationService
{
    /// <inheritdoc />
    public bool IsSupported => false;

    /// <inheritdoc />
    public Task<GeoPosition?> GetCurrentLocationAsync(CancellationToken ct = default)
        => Task.FromResult<GeoPosition?>(null);

    /// <inheritdoc />
    public Task<GeoPosition?> GetLastKnownLocationAsync() => Task.FromResult<GeoPosition?>(null);
}
