using System;
using System.IO;
using System.Security.Cryptography;

namespace App.Services.Mrtd;

/// <summary>
/// ISO/IEC 7816-4 Secure Messaging for MRTD (3DES or AES).
/// Wraps APDUs with encrypted+MAC'd Data Objects, decrypts responses.
/// </summary>
public sealed class SecureMessaging
{
    private readonly byte[] _kEnc;
    private readonly byte[] _kMac;
    private byte[] _ssc;
    private readonly bool _useAes;

    /// <summary>
    /// Sets padding only; the SSC keeps the length passed in, and the AES IV encrypts it as one
    /// 16-byte block.
    /// </summary>
    public int BlockSize => _useAes ? 16 : 8;

    public SecureMessaging(byte[] kEnc, byte[] kMac, byte[] ssc, bool useAes = false)
    {
        // Keys and SSC are copied so later changes to the caller's arrays do not affect this
        // session.
        _kEnc = (byte[])kEnc.Clone();
        _kMac = (byte[])kMac.Clone();
        _ssc = (byte[])ssc.Clone();
        _useAes = useAes;
    }

    /// <summary>
    /// Wraps an APDU for secure messaging transmission.
    /// Returns the protected APDU with CLA bit 0x0C set.
    /// </summary>
    public byte[] Wrap(byte[] apdu)
    {
        if (apdu.Length < 4)
            throw new MrtdException("SM: APDU too short");

        // Increment SSC before computing the command MAC
        IncrementSsc();

        // Bits 0x0C mark the command as secure messaging with an authenticated header.
        var cla = (byte)(apdu[0] | 0x0C);
        var ins = apdu[1];
        var p1 = apdu[2];
        var p2 = apdu[3];

        // Parse command data field and Le
        byte[]? cmdData = null;
        int? le = null;

        if (apdu.Length == 4)
        {
            // No body, no Le
        }
        else if (apdu.Length == 5)
        {
            // No body, Le only
            le = apdu[4] == 0 ? 256 : apdu[4];
        }
        else
        {
            // An Lc of 0 or a body shorter than Lc leaves cmdData and Le unset, so only DO'8E is
            // sent.
            int lc = apdu[4];
            if (lc > 0 && apdu.Length >= 5 + lc)
            {
                cmdData = apdu[5..(5 + lc)];
                if (apdu.Length > 5 + lc)
                {
                    le = apdu[5 + lc] == 0 ? 256 : apdu[5 + lc];
                }
            }
        }

        // Build DO'87: Encrypted body (command data field)
        byte[]? do87 = null;
        int blockSize = BlockSize;
        if (cmdData != null && cmdData.Length > 0)
        {
            var padded = MrtdCrypto.Pad(cmdData, blockSize);
            // The AES IV is the current SSC encrypted under KEnc, so it changes with every
            // command.
            var encrypted = _useAes
                ? MrtdCrypto.AesEncrypt(_kEnc, padded, MrtdCrypto.AesEncryptEcb(_kEnc, _ssc))
                : MrtdCrypto.TripleDesEncrypt(_kEnc, padded);
            // DO'87 = '87' L '01' encrypted_data; an odd INS (BER-TLV data) sends DO'85 = '85' L encrypted_data
            bool odd = (ins & 1) == 1;
            using var do87Ms = new MemoryStream();
            do87Ms.WriteByte(odd ? (byte)0x85 : (byte)0x87);
            WriteTlvLength(do87Ms, (odd ? 0 : 1) + encrypted.Length);
            // 0x01 marks ISO padding on the plaintext.
            if (!odd) do87Ms.WriteByte(0x01); // Padding indicator
            do87Ms.Write(encrypted);
            do87 = do87Ms.ToArray();
        }

        // Build DO'97: Le
        byte[]? do97 = null;
        if (le.HasValue)
        {
            // An Le of 256 is written as 00 in DO'97.
            byte leVal = le.Value >= 256 ? (byte)0 : (byte)le.Value;
            do97 = [0x97, 0x01, leVal];
        }

        // Build M for MAC: SSC || CLA || INS || P1 || P2 || pad || [DO87] || [DO97]
        using var macInput = new MemoryStream();
        macInput.Write(_ssc);
        // The header is padded to a full block on its own before the data objects are appended,
        // then the whole input is padded again.
        var header = MrtdCrypto.Pad([cla, ins, p1, p2], blockSize);
        macInput.Write(header);
        if (do87 != null) macInput.Write(do87);
        if (do97 != null) macInput.Write(do97);
        var mPadded = MrtdCrypto.Pad(macInput.ToArray(), blockSize);

        // Compute MAC
        byte[] macFull;
        if (_useAes)
        {
            // CMAC truncated to 8 bytes in DO'8E
            macFull = MrtdCrypto.AesCmac(_kMac, mPadded, 8);
        }
        else
        {
            macFull = MrtdCrypto.RetailMac(_kMac, mPadded);
        }

        var do8E = new byte[2 + macFull.Length];
        do8E[0] = 0x8E;
        do8E[1] = (byte)macFull.Length;
        Array.Copy(macFull, 0, do8E, 2, macFull.Length);

        // Build protected APDU: CLA || INS || P1 || P2 || Lc(DO'87+DO'97+DO'8E) || [DO'87] || [DO'97] || DO'8E || 00
        using var payload = new MemoryStream();
        if (do87 != null) payload.Write(do87);
        if (do97 != null) payload.Write(do97);
        payload.Write(do8E);

        var payloadArr = payload.ToArray();
        // Lc is one byte, so the payload must stay under 256 bytes.
        var protectedApdu = new byte[5 + payloadArr.Length + 1];
        protectedApdu[0] = cla;
        protectedApdu[1] = ins;
        protectedApdu[2] = p1;
        protectedApdu[3] = p2;
        protectedApdu[4] = (byte)payloadArr.Length;
        Array.Copy(payloadArr, 0, protectedApdu, 5, payloadArr.Length);
        // Le 00 asks for up to 256 bytes of protected response.
        protectedApdu[^1] = 0x00; // Le = 0

        return protectedApdu;
    }

    /// <summary>
    /// Unwraps a secure messaging response. Returns (decrypted data, SW1, SW2).
    /// </summary>
    public (byte[] Data, byte Sw1, byte Sw2) Unwrap(byte[] response)
    {
        if (response.Length < 2)
            throw new MrtdException("SM: Response too short");

        byte sw1 = response[^2];
        byte sw2 = response[^1];

        // A 9000 response, or a warning such as 6282 that carries data objects, is parsed and
        // MAC-checked. A bare error status returns empty data and leaves the SSC unchanged, which
        // keeps the counter in step only if the chip also skips it.
        if (sw1 != 0x90 && response.Length == 2)
        {
            // Error responses are not protected
            return ([], sw1, sw2);
        }

        var payload = response[..^2];
        int blockSize = BlockSize;

        // Increment SSC for response verification
        IncrementSsc();

        byte[]? do87 = null;
        byte[]? do99 = null;
        byte[]? do8E = null;
        byte[]? rawDo87 = null;
        byte[]? rawDo99 = null;
        int pos = 0;

        while (pos < payload.Length)
        {
            int tagStart = pos;
            int tag = payload[pos++];

            // DO'85 holds ciphertext with no padding-indicator byte; either tag lands in do87 and
            // its raw bytes enter the MAC.
            if (tag == 0x87 || tag == 0x85)
            {
                int len = ParseTlvLength(payload, ref pos);
                EnsureTlvFits(payload, pos, len);
                int valStart = pos;
                // First byte of DO'87 value is padding indicator
                // Second and later bytes are encrypted data
                if (tag == 0x87 && len > 0)
                {
                    pos++; // Skip padding indicator
                    do87 = payload[pos..(valStart + len)];
                }
                else if (tag == 0x85)
                {
                    do87 = payload[pos..(valStart + len)];
                }
                pos = valStart + len;

                // Capture raw DO'87 bytes for MAC verification
                rawDo87 = payload[tagStart..pos];
            }
            else if (tag == 0x99)
            {
                int len = ParseTlvLength(payload, ref pos);
                EnsureTlvFits(payload, pos, len);
                do99 = payload[pos..(pos + len)];
                rawDo99 = payload[tagStart..(pos + len)];
                pos += len;
            }
            else if (tag == 0x8E)
            {
                // DO'8E itself is never part of the MAC input.
                int len = ParseTlvLength(payload, ref pos);
                EnsureTlvFits(payload, pos, len);
                do8E = payload[pos..(pos + len)];
                pos += len;
            }
            else
            {
                // Unknown objects are skipped and left out of the MAC.
                int len = ParseTlvLength(payload, ref pos);
                EnsureTlvFits(payload, pos, len);
                pos += len;
            }
        }

        // Verify MAC
        if (do8E == null)
            throw new MrtdException("SM: Response MAC missing");

        {
            using var macInput = new MemoryStream();
            macInput.Write(_ssc);
            if (rawDo87 != null)
                macInput.Write(rawDo87);
            if (rawDo99 != null)
                macInput.Write(rawDo99);

            var macInputPadded = MrtdCrypto.Pad(macInput.ToArray(), blockSize);

            byte[] computedMac;
            if (_useAes)
            {
                computedMac = MrtdCrypto.AesCmac(_kMac, macInputPadded, 8); // AES-CMAC kept at 8 bytes in DO'8E
            }
            else
            {
                computedMac = MrtdCrypto.RetailMac(_kMac, macInputPadded);
            }

            if (!CryptographicOperations.FixedTimeEquals(do8E, computedMac))
                throw new MrtdException("SM: Response MAC verification failed");
        }

        // Status word from DO'99
        byte resultSw1 = 0x90;
        byte resultSw2 = 0x00;
        // Without DO'99 the status defaults to 9000.
        if (do99 != null && do99.Length >= 2)
        {
            resultSw1 = do99[0];
            resultSw2 = do99[1];
        }

        // Decrypt DO'87
        var data = Array.Empty<byte>();
        if (do87 != null && do87.Length > 0)
        {
            // Decryption uses the SSC already incremented for this response, the same value that
            // was MAC'd.
            var decrypted = _useAes
                ? MrtdCrypto.AesDecrypt(_kEnc, do87, MrtdCrypto.AesEncryptEcb(_kEnc, _ssc))
                : MrtdCrypto.TripleDesDecrypt(_kEnc, do87);
            data = MrtdCrypto.Unpad(decrypted);
        }

        return (data, resultSw1, resultSw2);
    }

    private void IncrementSsc()
    {
        // SSC is a big-endian counter (8 bytes for 3DES, 16 bytes for AES)
        for (int i = _ssc.Length - 1; i >= 0; i--)
        {
            // Example: ...00 FF becomes ...01 00; an all-FF counter wraps to zero.
            if (++_ssc[i] != 0) break; // Stop carrying if no overflow
        }
    }

    private static void EnsureTlvFits(byte[] data, int pos, int len)
    {
        // Comparing len with data.Length - pos avoids overflow in pos + len; a negative len from
        // an oversized long form is rejected here.
        if (len < 0 || pos > data.Length || len > data.Length - pos)
            throw new MrtdException("SM: Malformed response data object");
    }

    private static int ParseTlvLength(byte[] data, ref int pos)
    {
        // Running off the end yields 0. Example: 82 01 2C reads as 300.
        if (pos >= data.Length) return 0;
        byte first = data[pos++];
        if (first < 0x80) return first;
        int numBytes = first & 0x7F;
        int length = 0;
        for (int i = 0; i < numBytes && pos < data.Length; i++)
            length = (length << 8) | data[pos++];
        return length;
    }

    private static void WriteTlvLength(MemoryStream ms, int length)
    {
        if (length < 128) { ms.WriteByte((byte)length); return; }
        if (length < 256) { ms.WriteByte(0x81); ms.WriteByte((byte)length); return; }
        ms.WriteByte(0x82);
        ms.WriteByte((byte)(length >> 8));
        ms.WriteByte((byte)(length & 0xFF));
    }
}
