using System;
using System.IO;
using System.Numerics;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace App.Services.Mrtd;

/// <summary>
/// PACE (Password Authenticated Connection Establishment) protocol for SM.
/// Uses ECDH-GM (Generic Mapping) key agreement with standardized domain parameters.
///
/// Flow:
/// 1. MSE:Set AT — select PACE ECDH-GM with AES-128 CBC CMAC
/// 2. GA Step 1 — receive encrypted nonce z
/// 3. GA Step 2 — send mapping public key, receive chip's mapping public key
/// 4. Decrypt s = D_kPi(z), compute H = [skMap]*PK_chip_map, generator G' = [s]*G + H
/// 5. GA Step 3 — send ephemeral public key, receive chip's ephemeral public key
/// 6. Derive session keys: KDF(x-coord of [skEph]*pkChipEph)
/// 7. GA Step 4 — mutual authentication tokens
/// </summary>
public static partial class PaceProtocol
{
    // PACE-ECDH-GM-AES-CBC-CMAC-128 OID 0.4.0.127.0.7.2.2.4.2.2
    private static readonly byte[] PaceEcdhGmAes128Oid = [0x04, 0x00, 0x7F, 0x00, 0x07, 0x02, 0x02, 0x04, 0x02, 0x02];

    // id-PACE 0.4.0.127.0.7.2.2.4; every PACE protocol OID extends it with its mapping and cipher.
    private static readonly byte[] IdPace = [0x04, 0x00, 0x7F, 0x00, 0x07, 0x02, 0x02, 0x04];

    private static bool IsPaceOid(byte[] oid) => oid.Length > IdPace.Length && oid.AsSpan().StartsWith(IdPace);

    // Domain parameters for brainpoolP256r1
    private static readonly BigInteger BpP = BigInteger.Parse("0A9FB57DBA1EEA9BC3E660A909D838D726E3BF623D52620282013481D1F6E5377", System.Globalization.NumberStyles.HexNumber);
    /// <summary>
    /// Each hex literal starts with 0 so NumberStyles.HexNumber reads it as positive; a leading
    /// digit of 8 to F would otherwise set the sign bit, as for the P, N and Gx values.
    /// </summary>
    private static readonly BigInteger BpA = BigInteger.Parse("07D5A0975FC2C3057EEF67530417AFFE7FB8055C126DC5C6CE94A4B44F330B5D9", System.Globalization.NumberStyles.HexNumber);
    private static readonly BigInteger BpN = BigInteger.Parse("0A9FB57DBA1EEA9BC3E660A909D838D718C397AA3B561A6F7901E0E82974856A7", System.Globalization.NumberStyles.HexNumber);
    private static readonly BigInteger BpGx = BigInteger.Parse("08BD2AEB9CB7E57CB2C4B482FFC81B7AFB9DE27E1E3BD23C23A4453BD9ACE3262", System.Globalization.NumberStyles.HexNumber);
    private static readonly BigInteger BpGy = BigInteger.Parse("0547EF835C3DAC4FD97F8461A14611DC9C27745132DED8E545C1D54C72F046997", System.Globalization.NumberStyles.HexNumber);

    /// <summary>
    /// Password reference written into the 0x83 object of MSE:Set AT.
    /// </summary>
    private const byte PasswordMrz = 0x01;  // MRZ-derived kPi
    private const byte PasswordCan = 0x02;  // Card Access Number

    /// <summary>
    /// Parses the EF.CardAccess file to extract PACE parameters.
    /// Returns OID and optional step parameter.
    /// </summary>
    public static (byte[] Oid, int StepParam)? ParsePaceInfo(byte[] cardAccessBytes)
    {
        // Any parse exception is swallowed, so malformed card access bytes give null rather than
        // throwing.
        try
        {
            // EF.CardAccess is a SET OF SecurityInfos
            // PACEInfo SEQUENCE { OID, version INTEGER, parameterID INTEGER OPTIONAL }
            foreach (var tlv in Tlv.ParseSequence(cardAccessBytes))
            {
                // Only constructed entries can be SecurityInfo SEQUENCEs; primitive ones are
                // skipped.
                if (!tlv.IsConstructed) continue;
                var oidTlv = tlv.Find(0x06);
                if (oidTlv == null) continue;

                var oid = oidTlv.Value;
                if (!IsPaceOid(oid)) continue;

                // Collect PACE parameter from remaining INTEGER elements after OID + version
                int step = 0;
                // Example: version 2 and parameterID 13 give integers [02, 0D], so step becomes
                // 13. Only the last byte of the INTEGER is kept.
                var integers = tlv.FindAll(0x02);
                if (integers.Count >= 2)
                {
                    // Second integer is the optional parameterID
                    step = integers[1].Value.Length > 0 ? integers[1].Value[^1] : 0;
                }
                else if (integers.Count >= 1 && integers[0].Value.Length > 0)
                {
                    // Single integer = could be version (ignore) or parameterID for older cards
                    byte val = integers[0].Value[^1];
                    // A lone value of 1 or 2 is taken as a version number and leaves step at 0.
                    if (val > 2)
                        step = val;
                }

                // The first PACE entry wins; later ones are not examined.
                return (oid, step);
            }
        }
        catch
        {
            // Parse failure - caller will use default OID
        }

        // Null means no PACE entry was found or parsing failed.
        return null;
    }

    /// <summary>
    /// Runs the PACE protocol to establish a secure channel.
    /// </summary>
    public static async Task<PaceResult> RunAsync(IChipTransport transport, byte[] mrzSeed, byte[]? paceOid = null, bool useCan = false)
    {
        // The curve and the 32-byte field size stay fixed whatever OID is passed.
        var oid = paceOid ?? PaceEcdhGmAes128Oid;
        // mrzSeed must hold at least 16 bytes; slicing its first 16 below throws otherwise.
        var passwordType = useCan ? PasswordCan : PasswordMrz;
        const int fieldSize = 32; // 256-bit field

        // kPi = first 16 bytes of the password seed
        var kPi = mrzSeed[..16];

        // Step 0: MSE:Set AT
        var mseData = BuildMseSetAt(oid, passwordType);
        // MSE:Set AT carries no Le, so no length byte follows the data.
        var mseApdu = BuildApdu(0x00, 0x22, 0xC1, 0xA4, mseData);
        var mseResp = await transport.Transceive(mseApdu);
        EnsureSw(mseResp, "MSE:Set AT");

        // Step 1: GA - request encrypted nonce
        var ga1Data = BuildDynAuth(0x7C, []); // Empty data object = request nonce
        // CLA 0x10 sets the command-chaining bit for GA steps 1 to 3; step 4 sends 0x00 to close
        // the chain.
        var ga1 = BuildApdu(0x10, 0x86, 0x00, 0x00, ga1Data, 0);
        var ga1Resp = await transport.Transceive(ga1);
        EnsureSw(ga1Resp, "GA Step 1");

        var encNonce = ExtractDynAuthTag(ga1Resp, 0x80);
        // The nonce must be exactly one 16-byte AES block.
        if (encNonce == null || encNonce.Length != 16)
            throw new MrtdException("PACE: Failed to get encrypted nonce");

        // Decrypt nonce: s = AES-CBC-Decrypt(kPi, encrypted_nonce)
        var s = MrtdCrypto.AesDecrypt(kPi, encNonce);
        // Read as unsigned big-endian so s is never negative as a scalar.
        var sScalar = new BigInteger(s, isUnsigned: true, isBigEndian: true);

        // Step 2: Key agreement for Generic Mapping
        //
        // Client sends:  PK_map = [skMap]*G  where skMap is a random scalar
        // Chip responds: PK_chip_map
        //
        // Shared point: H = [skMap]*PK_chip_map
        // Mapped generator: G' = [s]*G + H

        // Generate mapping keypair: [skMap] * G  (standard generator)
        var skMap = GenerateRandomScalar(BpN);
        var (pkMapX, pkMapY) = MrtdCrypto.EcScalarMul(skMap, BpGx, BpGy, BpA, BpP);
        var pkMapEncoded = MrtdCrypto.EncodePoint(pkMapX, pkMapY, fieldSize);

        var ga2Data = BuildDynAuth(0x81, pkMapEncoded);
        var ga2 = BuildApdu(0x10, 0x86, 0x00, 0x00, ga2Data, 0);
        var ga2Resp = await transport.Transceive(ga2);
        EnsureSw(ga2Resp, "GA Step 2");
        var chipMapPubBytes = ExtractDynAuthTag(ga2Resp, 0x82);
        // Only a minimum of 64 bytes (X and Y at 32 each) is checked here; the point layout is
        // left to DecodePoint.
        if (chipMapPubBytes == null || chipMapPubBytes.Length < 2 * fieldSize)
            throw new MrtdException("PACE: Failed to get chip mapping public key");

        var (chipMapX, chipMapY) = MrtdCrypto.DecodePoint(chipMapPubBytes, fieldSize);

        // Shared point:  H = [skMap] * PK_chip_map
        var (hx, hy) = MrtdCrypto.EcScalarMul(skMap, chipMapX, chipMapY, BpA, BpP);

        // Compute mapped generator G' = [s]*G + H
        var (sgx, sgy) = MrtdCrypto.EcScalarMul(sScalar, BpGx, BpGy, BpA, BpP);
        // G' adds [s]*G to H; both share one curve, and the sum is the generator for step 3.
        var (gpx, gpy) = MrtdCrypto.EcPointAdd(sgx, sgy, hx, hy, BpA, BpP);

        // Step 3: GA - send ephemeral public key on mapped generator [skEph] * G'
        var skEph = GenerateRandomScalar(BpN);
        // The ephemeral key must be on G', not the standard G, or the shared secret will not match
        // the chip's.
        var (ekPubX, ekPubY) = MrtdCrypto.EcScalarMul(skEph, gpx, gpy, BpA, BpP);
        var ekPubEncoded = MrtdCrypto.EncodePoint(ekPubX, ekPubY, fieldSize);

        var ga3Data = BuildDynAuth(0x83, ekPubEncoded);
        var ga3 = BuildApdu(0x10, 0x86, 0x00, 0x00, ga3Data, 0);
        var ga3Resp = await transport.Transceive(ga3);
        EnsureSw(ga3Resp, "GA Step 3");
        var chipEkPubBytes = ExtractDynAuthTag(ga3Resp, 0x84);
        if (chipEkPubBytes == null || chipEkPubBytes.Length < 2 * fieldSize)
            throw new MrtdException("PACE: Failed to get chip ephemeral public key");

        var (chipEkX, chipEkY) = MrtdCrypto.DecodePoint(chipEkPubBytes, fieldSize);

        // Shared secret: [skEph] * PK_chip_eph
        var (sharedX, _) = MrtdCrypto.EcScalarMul(skEph, chipEkX, chipEkY, BpA, BpP);

        // Derive session keys
        var sharedSecret = sharedX.ToByteArray(isUnsigned: true, isBigEndian: true);
        // ToByteArray drops leading zero bytes, so a short x is left-padded to 32. Example: a
        // 31-byte x is copied to offset 1 behind one zero byte.
        if (sharedSecret.Length < fieldSize)
        {
            var padded = new byte[fieldSize];
            Array.Copy(sharedSecret, 0, padded, fieldSize - sharedSecret.Length, sharedSecret.Length);
            sharedSecret = padded;
        }

        // Counter 1 derives the encryption key and counter 2 the MAC key, each cut to 16 bytes for
        // AES-128.
        var sessionKEnc = MrtdCrypto.KdfSha1(sharedSecret, 1);
        var sessionKMac = MrtdCrypto.KdfSha1(sharedSecret, 2);

        // Step 4: Mutual authentication
        // Our token: AES-CMAC(sessionKMac, 7F49 { OID, 86 chip public key })
        var ourPubKeyData = EncodePacePublicKey(oid, chipEkPubBytes);
        // Our token covers the chip's ephemeral key and the chip's token covers ours, so each side
        // shows it holds the same MAC key.
        var ourToken = MrtdCrypto.AesCmac(sessionKMac, ourPubKeyData, 8); // Truncate to 8 bytes

        var ga4Data = BuildDynAuth(0x85, ourToken);
        // CLA 0x00 ends the chain opened by step 1.
        var ga4 = BuildApdu(0x00, 0x86, 0x00, 0x00, ga4Data, 0);
        var ga4Resp = await transport.Transceive(ga4);
        EnsureSw(ga4Resp, "GA Step 4");

        var chipToken = ExtractDynAuthTag(ga4Resp, 0x86);
        // FixedTimeEquals returns false on a length mismatch, so only an 8-byte token can pass
        // below.
        if (chipToken == null || chipToken.Length < 8)
            throw new MrtdException("PACE: Failed to get chip auth token");

        // Verify chip's token: AES-CMAC(sessionKMac, 7F49 { OID, 86 our public key })
        var expectedChipPubKeyData = EncodePacePublicKey(oid, ekPubEncoded);
        var expectedChipToken = MrtdCrypto.AesCmac(sessionKMac, expectedChipPubKeyData, 8);

        if (!CryptographicOperations.FixedTimeEquals(chipToken, expectedChipToken))
            throw new MrtdException("PACE: Chip authentication token verification failed");

        // The 16-byte SSC suits AES; SecureMessaging increments it before the first MAC, so the
        // first command uses 1.
        var ssc = new byte[16]; // SSC starts at zero after PACE

        return new PaceResult
        {
            SessionKEnc = sessionKEnc,
            SessionKMac = sessionKMac,
            Ssc = ssc
        };
    }

    /// <summary>
    /// Short APDUs only: Lc and Le are single bytes, so data must stay under 256 bytes. Le 0 asks
    /// for up to 256 bytes.
    /// </summary>
    private static byte[] BuildApdu(byte cla, byte ins, byte p1, byte p2, byte[] data, int? le = null)
    {
        var apdu = new byte[5 + data.Length + (le.HasValue ? 1 : 0)];
        apdu[0] = cla; apdu[1] = ins; apdu[2] = p1; apdu[3] = p2;
        apdu[4] = (byte)data.Length;
        Array.Copy(data, 0, apdu, 5, data.Length);
        if (le.HasValue)
            apdu[^1] = (byte)le.Value;
        return apdu;
    }

    /// <summary>
    /// Example for MRZ with the default OID: 80 0A &lt;10 OID bytes&gt; 83 01 01.
    /// </summary>
    private static byte[] BuildMseSetAt(byte[] oid, byte passwordType)
    {
        using var ms = new MemoryStream();
        // 0x80 = OID
        ms.WriteByte(0x80);
        // One length byte, so the OID must be under 128 bytes.
        ms.WriteByte((byte)oid.Length);
        ms.Write(oid);

        // 0x83 = Password type (MRZ=01, CAN=02)
        ms.WriteByte(0x83);
        ms.WriteByte(0x01);
        ms.WriteByte(passwordType);

        return ms.ToArray();
    }

    /// <summary>
    /// Example: tag 0x85 with an 8-byte token gives 7C 0A 85 08 &lt;token&gt;.
    /// </summary>
    private static byte[] BuildDynAuth(byte innerTag, byte[] value)
    {
        using var ms = new MemoryStream();
        ms.WriteByte(innerTag);
        WriteTlvLength(ms, value.Length);
        ms.Write(value);

        var inner = ms.ToArray();

        using var outer = new MemoryStream();
        outer.WriteByte(0x7C);
        WriteTlvLength(outer, inner.Length);
        outer.Write(inner);

        return outer.ToArray();
    }

    private static byte[]? ExtractDynAuthTag(byte[] response, byte tag)
    {
        if (response.Length < 2) return null;

        // The trailing status word is stripped before TLV parsing; the first matching tag inside a
        // 7C template is returned.
        foreach (var tlv in Tlv.ParseSequence(response[..^2]))
        {
            if (tlv.Tag == 0x7C)
            {
                var inner = tlv.Find(tag);
                if (inner != null) return inner.Value;
            }
        }
        return null;
    }

    /// <summary>
    /// Builds 7F49 L { 06 L OID, 86 L key }, the exact bytes the authentication token MACs.
    /// </summary>
    private static byte[] EncodePacePublicKey(byte[] oid, byte[] publicKeyBytes)
    {
        using var ms = new MemoryStream();
        ms.WriteByte(0x06);
        ms.WriteByte((byte)oid.Length);
        ms.Write(oid);
        ms.WriteByte(0x86);
        WriteTlvLength(ms, publicKeyBytes.Length);
        ms.Write(publicKeyBytes);

        var inner = ms.ToArray();
        using var outer = new MemoryStream();
        outer.WriteByte(0x7F);
        outer.WriteByte(0x49);
        WriteTlvLength(outer, inner.Length);
        outer.Write(inner);

        return outer.ToArray();
    }

    /// <summary>
    /// Example: 100 gives 64; 200 gives 81 C8; 300 gives 82 01 2C. Lengths above 65535 cannot be
    /// encoded.
    /// </summary>
    private static void WriteTlvLength(MemoryStream ms, int length)
    {
        if (length < 128)
        {
            ms.WriteByte((byte)length);
        }
        else if (length < 256)
        {
            ms.WriteByte(0x81);
            ms.WriteByte((byte)length);
        }
        else
        {
            ms.WriteByte(0x82);
            ms.WriteByte((byte)(length >> 8));
            ms.WriteByte((byte)(length & 0xFF));
        }
    }

    private static BigInteger GenerateRandomScalar(BigInteger order)
    {
        var bytes = new byte[32];
        RandomNumberGenerator.Fill(bytes);
        // The modulo gives 0 to order-3, so adding 1 keeps the scalar in 1 to order-2: never zero
        // and below the order.
        return new BigInteger(bytes, isUnsigned: true, isBigEndian: true) % (order - 2) + 1;
    }

    private static void EnsureSw(byte[] response, string step)
    {
        if (response.Length < 2) throw new MrtdException($"PACE {step}: No response");
        byte sw1 = response[^2], sw2 = response[^1];
        // Any status other than 9000 aborts the run, including 61xx.
        if (sw1 != 0x90 || sw2 != 0x00)
            throw new MrtdException($"PACE {step}: SW={sw1:X2}{sw2:X2}");
    }

    public sealed class PaceResult
    {
        public required byte[] SessionKEnc { get; init; }
        public required byte[] SessionKMac { get; init; }
        public required byte[] Ssc { get; init; }
    }
}
