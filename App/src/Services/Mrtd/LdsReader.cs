namespace App.Services.Mrtd;

/// <summary>
/// Reads LDS Elementary Files (DG1, DG2, SOD) from an active MRTD chip using secure messaging.
/// </summary>
public static class LdsReader
{
    // LDS AID: A0 00 00 02 47 10 01
    private static readonly byte[] LdsAid = [0xA0, 0x00, 0x00, 0x02, 0x47, 0x10, 0x01];

    // LDS file IDs
    public const ushort FidDg1 = 0x0101;
    public const ushort FidDg2 = 0x0102;
    public const ushort FidDg14 = 0x010E;
    public const ushort FidEfSod = 0x011D;
    public const ushort FidEfCom = 0x011E;
    public const ushort FidCardAccess = 0x011C; // PACE/CA info

    // Maximum chunk size per READ BINARY (short APDU limit)
    private const int ChunkSize = 0xE0; // 224 bytes

    /// <summary>
    /// Selects the LDS application. Must be called before reading LDS files.
    /// </summary>
    public static async Task<bool> SelectLdsApplication(IChipTransport transport, SecureMessaging sm = null)
    {
        var apdu = new byte[] { 0x00, 0xA4, 0x04, 0x0C, (byte)LdsAid.Length }
            .Concat(LdsAid).ToArray();
        var resp = await Send(transport, apdu, sm);
        return IsSuccess(resp);
    }

    /// <summary>
    /// Reads an EF (elementary file) by its 2-byte file ID.
    /// Returns null if the file doesn't exist or can't be read.
    /// </summary>
    public static async Task<byte[]> ReadFile(IChipTransport transport, ushort fid, SecureMessaging sm)
    {
        // SELECT the file
        var selectApdu = new byte[] { 0x00, 0xA4, 0x02, 0x0C, 0x02, (byte)(fid >> 8), (byte)(fid & 0xFF) };
        var selectResp = await Send(transport, selectApdu, sm);
        if (!IsSuccess(selectResp)) return null;

        // Read first few bytes to determine file length
        var headerData = await ReadBinarySecure(transport, sm, 0, 8);
        if (headerData == null || headerData.Length < 2) return null;

        int totalLength = ParseTotalLength(headerData);
        if (totalLength <= 0 || totalLength > 100_000) totalLength = 4096; // fallback max

        if (headerData.Length >= totalLength)
            return headerData[..totalLength];

        // Read remaining chunks
        using var file = new MemoryStream();
        file.Write(headerData);
        int offset = headerData.Length;

        while (offset < totalLength)
        {
            int chunk = Math.Min(ChunkSize, totalLength - offset);
            var chunkData = await ReadBinarySecure(transport, sm, offset, chunk);
            if (chunkData == null || chunkData.Length == 0) break;
            file.Write(chunkData);
            offset += chunkData.Length;
        }

        return file.ToArray();
    }

    /// <summary>
    /// Reads EF.CardAccess (unprotected info about PACE/EAC acceptance).
    /// Should be called before SELECT LDS AID.
    /// </summary>
    public static async Task<byte[]> ReadCardAccess(IChipTransport transport)
    {
        var selectApdu = new byte[] { 0x00, 0xA4, 0x02, 0x0C, 0x02, 0x01, 0x1C };
        var resp = await transport.Transceive(selectApdu);
        if (!IsSuccess(resp)) return null;

        return await ReadBinaryPlain(transport, 0x100);
    }

    // ───────────────────────────────── Private helpers ────────────────────────

    private static async Task<byte[]> ReadBinaryPlain(IChipTransport transport, int maxLength)
    {
        using var result = new MemoryStream();
        int offset = 0;

        while (offset < maxLength)
        {
            int toRead = Math.Min(ChunkSize, maxLength - offset);
            byte[] apdu = [0x00, 0xB0, (byte)(offset >> 8), (byte)(offset & 0xFF), (byte)(toRead > 255 ? 0 : toRead)];

            var resp = await transport.Transceive(apdu);
            if (resp.Length < 2) break;

            byte sw1 = resp[^2], sw2 = resp[^1];
            if (sw1 == 0x6C) // wrong Le, retry with correct length
            {
                apdu[4] = sw2;
                resp = await transport.Transceive(apdu);
                if (resp.Length < 2) break;
                sw1 = resp[^2]; sw2 = resp[^1];
            }

            var data = resp[..^2];
            if (sw1 != 0x90 || data.Length == 0)
            {
                // Warning status (e.g. end of file reached): keep the partial data
                if ((sw1 == 0x62 || sw1 == 0x63) && data.Length > 0)
                    result.Write(data);
                break;
            }

            result.Write(data);
            offset += data.Length;
            if (data.Length < toRead) break;
        }

        var bytes = result.ToArray();
        return bytes.Length == 0 ? null : bytes;
    }

    private static async Task<byte[]> ReadBinarySecure(IChipTransport transport, SecureMessaging sm, int offset, int length)
    {
        using var result = new MemoryStream();
        int remaining = length;
        int currentOffset = offset;

        while (remaining > 0)
        {
            int toRead = Math.Min(ChunkSize, remaining);
            byte[] apdu = currentOffset > 0x7FFF
                ? BuildOddReadBinary(currentOffset, toRead)
                : [0x00, 0xB0, (byte)(currentOffset >> 8), (byte)(currentOffset & 0xFF), (byte)(toRead > 255 ? 0 : toRead)];

            var (data, sw1, sw2) = await SendAndUnwrap(transport, apdu, sm);
            if (apdu[1] == 0xB1) data = StripOffsetDataObject(data);
            if (sw1 != 0x90 || data.Length == 0)
            {
                // Warning status (e.g. end of file reached): keep the partial data
                if ((sw1 == 0x62 || sw1 == 0x63) && data.Length > 0)
                    result.Write(data);
                break;
            }

            result.Write(data);
            currentOffset += data.Length;
            remaining -= data.Length;
            if (data.Length < toRead) break;
        }

        var bytes = result.ToArray();
        return bytes.Length == 0 ? null : bytes;
    }

    // READ BINARY with odd INS: offset carried in a 0x54 data object
    private static byte[] BuildOddReadBinary(int offset, int length)
    {
        byte[] off = offset > 0xFFFF
            ? [(byte)(offset >> 16), (byte)(offset >> 8), (byte)offset]
            : [(byte)(offset >> 8), (byte)offset];
        return [0x00, 0xB1, 0x00, 0x00, (byte)(off.Length + 2), 0x54, (byte)off.Length, .. off, (byte)(length + (length < 0x80 ? 2 : 3))];
    }

    // Response to odd INS READ BINARY is wrapped in a 0x53 data object
    private static byte[] StripOffsetDataObject(byte[] data)
    {
        if (data == null || data.Length < 2 || data[0] != 0x53) return data;
        int idx = 2, len = data[1];
        if (len == 0x81 && data.Length > 2) { len = data[2]; idx = 3; }
        else if (len == 0x82 && data.Length > 3) { len = (data[2] << 8) | data[3]; idx = 4; }
        return data[idx..Math.Min(data.Length, idx + len)];
    }

    private static async Task<byte[]> Send(IChipTransport transport, byte[] apdu, SecureMessaging sm)
    {
        if (sm != null)
        {
            var wrapped = sm.Wrap(apdu);
            var resp = await transport.Transceive(wrapped);
            var (data, sw1, sw2) = sm.Unwrap(resp);
            // Return as standard SW format
            var combined = new byte[data.Length + 2];
            Array.Copy(data, combined, data.Length);
            combined[combined.Length - 2] = sw1;
            combined[combined.Length - 1] = sw2;
            return combined;
        }

        return await transport.Transceive(apdu);
    }

    private static async Task<(byte[] data, byte sw1, byte sw2)> SendAndUnwrap(
        IChipTransport transport, byte[] apdu, SecureMessaging sm)
    {
        var wrapped = sm.Wrap(apdu);
        var resp = await transport.Transceive(wrapped);
        return sm.Unwrap(resp);
    }

    private static bool IsSuccess(byte[] response)
    {
        if (response.Length < 2) return false;
        byte sw1 = response[^2], sw2 = response[^1];
        return sw1 == 0x90 || sw1 == 0x61 || (sw1 == 0x62 && sw2 == 0x82);
    }

    /// <summary>
    /// Parses the total length from the first few bytes of an ICAO DER-encoded file.
    /// </summary>
    private static int ParseTotalLength(byte[] header)
    {
        if (header.Length < 2) return -1;

        int idx = 0;

        // Skip tag
        if ((header[idx] & 0x1F) == 0x1F)
        {
            idx++;
            while (idx < header.Length && (header[idx] & 0x80) != 0) idx++;
            idx++;
        }
        else
        {
            idx++;
        }

        if (idx >= header.Length) return -1;
        byte lenByte = header[idx++];

        int valueLen;
        int valueStart;

        if (lenByte < 0x80)
        {
            valueLen = lenByte;
            valueStart = idx;
        }
        else if (lenByte == 0x81 && idx < header.Length)
        {
            valueLen = header[idx++];
            valueStart = idx;
        }
        else if (lenByte == 0x82 && idx + 1 < header.Length)
        {
            valueLen = (header[idx] << 8) | header[idx + 1];
            idx += 2;
            valueStart = idx;
        }
        else if (lenByte == 0x83 && idx + 2 < header.Length)
        {
            valueLen = (header[idx] << 16) | (header[idx + 1] << 8) | header[idx + 2];
            idx += 3;
            valueStart = idx;
        }
        else
        {
            return -1;
        }

        return valueStart + valueLen;
    }
}
