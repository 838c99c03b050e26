/*
 * Seven device hardware capabilities, from GPS and sensors to vibration.
 */
namespace App.Services.DeviceServices;

public enum DeviceFeature
{
    Gps,
    Accelerometer,
    Gyroscope,
    Compass,
    Nfc,
    Haptics,
    Vibration,
}
