/*
 * Value snapshot of whether the device is connected, with the connection type kept as a string.
 */
namespace App.Services.DeviceServices;

public record struct ConnectivityInfo(bool IsConnected, string ConnectionType);
