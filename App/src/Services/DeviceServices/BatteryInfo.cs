/*
 * Immutable value pairing a battery's charge level with its charging state and power source,
 * compared by value.
 */
namespace App.Services.DeviceServices;

public record struct BatteryInfo(double ChargeLevel, BatteryState State, BatteryPowerSource PowerSource);
