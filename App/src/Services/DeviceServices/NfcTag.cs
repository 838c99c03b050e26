/*
 * Value record describing an NFC tag by its identifier, message text, writability and an optional
 * maximum size.
 */
namespace App.Services.DeviceServices;

public record struct NfcTag(string Id, string Message, bool IsWritable, int? MaxSize);
