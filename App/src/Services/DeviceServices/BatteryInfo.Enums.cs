/*
 * Power source and charge state values; Unknown is each enum's default.
 */
namespace App.Services.DeviceServices;

public enum BatteryPowerSource
{
    Unknown,
    Battery,
    AC,
    Usb,
    Wireless,
}

public enum BatteryState
{
    Unknown,
    Charging,
    Discharging,
    Full,
    NotCharging,
    NotPresent,
}
