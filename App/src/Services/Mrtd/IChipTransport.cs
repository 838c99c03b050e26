namespace App.Services.Mrtd;

/// <summary>
/// The APDU link to an ISO 7816 chip: sends one command APDU and returns the response,
/// status word (SW1 SW2) included.
/// </summary>
public interface IChipTransport
{
    Task<byte[]> Transceive(byte[] apdu);
}
