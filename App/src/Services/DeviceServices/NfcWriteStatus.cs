namespace App.Services.DeviceServices;

/// <summary>How a protected NTAG write ended.</summary>
public enum NfcWriteStatus
{
    Success,
    Failed,
    UnsupportedTag,
    AuthFailed
}

/// <summary>Whether a write sets the organization's tag password or removes it.</summary>
public enum NfcProtectMode
{
    Protect,
    Remove
}
