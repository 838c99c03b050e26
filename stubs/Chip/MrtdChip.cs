// Stands in for the contactless chip of an ICAO 9303 eMRTD (passport or ID card), which no device here holds: the
// IChipTransport the platforms' NFC services hand to MrtdReader. It is made from a document's MRZ lines and a face
// JPEG and holds EF.COM, DG1 (that MRZ), DG2 (that JPEG in an ISO 19794-5 face record) and EF.SOD (a CMS SignedData
// over the LDSSecurityObject with the SHA-256 hashes of DG1 and DG2, signed by a document-signer certificate made at
// run time). It answers SELECT of the LDS application, Basic Access Control (GET CHALLENGE, MUTUAL AUTHENTICATE) with
// keys derived from its own MRZ as ICAO 9303-11 says, and SELECT / READ BINARY under 3DES secure messaging, all with
// .NET's own cryptography. An authentication made with another key gets 6300, PACE's MSE:Set AT gets 6D00 (not
// supported), a file access before BAC gets 6982.
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using App.Services.Mrtd;

namespace Chip;

public sealed class MrtdChip : IChipTransport
{
    static readonly byte[] LdsAid = [0xA0, 0x00, 0x00, 0x02, 0x47, 0x10, 0x01];
    readonly Dictionary<int, byte[]> _files = new();
    readonly byte[] _kEnc, _kMac;
    byte[]? _rndIcc, _sEnc, _sMac, _ssc;
    byte[] _file = [];

    public MrtdChip(string[] mrzLines, byte[] faceJpeg)
    {
        var mrz = string.Concat(mrzLines);
        // MRZ information: document number, birth date and expiry, each with its check digit as printed (TD1 or TD3).
        var info = mrzLines.Length == 3 ? mrz[5..15] + mrz[30..37] + mrz[38..45] : mrz[44..54] + mrz[57..64] + mrz[65..72];
        var seed = SHA1.HashData(Encoding.ASCII.GetBytes(info))[..16];
        (_kEnc, _kMac) = (Kdf(seed, 1), Kdf(seed, 2));

        var dg1 = T(0x61, T(0x5F1F, Encoding.ASCII.GetBytes(mrz)));
        // ISO 19794-5: record header, facial information without feature points, image information (JPEG), the image.
        byte[] face = [.. "FAC\0010\0"u8, .. Be32(46 + faceJpeg.Length), 0, 1, .. Be32(32 + faceJpeg.Length),
            .. new byte[16], 1, 0, .. new byte[10], .. faceJpeg];
        var header = T(0xA1, T(0x80, [1, 1]), T(0x81, [2]), T(0x87, [1, 1]), T(0x88, [0, 8]));
        var dg2 = T(0x75, T(0x7F61, T(0x02, [1]), T(0x7F60, header, T(0x5F2E, face))));
        _files[0x011E] = T(0x60, T(0x5F01, [.. "0107"u8]), T(0x5F36, [.. "040000"u8]), T(0x5C, [0x61, 0x75]));
        _files[0x0101] = dg1;
        _files[0x0102] = dg2;
        _files[0x011D] = Sod(dg1, dg2);
    }

    public Task<byte[]> Transceive(byte[] apdu) => Task.FromResult(Answer(apdu));

    byte[] Answer(byte[] a)
    {
        if ((a[0] & 0x0C) == 0x0C) return _ssc == null ? Sw(0x6982) : Secure(a);
        switch (a[1])
        {
            case 0xA4 when a[2] == 0x04:
                _ssc = null;
                return Sw(a.AsSpan(5, a[4]).SequenceEqual(LdsAid) ? 0x9000 : 0x6A82);
            case 0x84:
                _rndIcc = RandomNumberGenerator.GetBytes(8);
                return [.. _rndIcc, 0x90, 0x00];
            case 0x82:
                return Authenticate(a[5..45]);
            case 0xA4 or 0xB0:
                return Sw(0x6982);
            default:
                return Sw(0x6D00);
        }
    }

    // E.IFD || M.IFD: the MAC and RND.ICC must hold under this chip's keys; answers E.ICC || M.ICC and opens the session.
    byte[] Authenticate(byte[] cmd)
    {
        var (e, rndIcc) = (cmd[..32], _rndIcc);
        _rndIcc = null;
        if (rndIcc == null || !Mac(_kMac, e).SequenceEqual(cmd[32..])) return Sw(0x6300);
        var s = Crypt(true, _kEnc, e, decrypt: true); // RND.IFD || RND.ICC || K.IFD
        if (!s[8..16].SequenceEqual(rndIcc)) return Sw(0x6300);
        var kIcc = RandomNumberGenerator.GetBytes(16);
        var r = Crypt(true, _kEnc, [.. rndIcc, .. s[..8], .. kIcc]);
        var seed = s[16..].Zip(kIcc, (x, y) => (byte)(x ^ y)).ToArray();
        (_sEnc, _sMac, _ssc) = (Kdf(seed, 1), Kdf(seed, 2), [.. rndIcc[4..], .. s[4..8]]);
        return [.. r, .. Mac(_kMac, r), 0x90, 0x00];
    }

    // [DO'87] [DO'97] DO'8E: checks the MAC over SSC, the padded header and the objects before DO'8E, then answers
    // DO'87 (the data) DO'99 (the status) DO'8E. Errors go back unprotected.
    byte[] Secure(byte[] a)
    {
        Increment();
        var body = a[5..(5 + a[4])];
        var dos = new Dictionary<int, byte[]>();
        int macd = 0;
        for (int i = 0; i < body.Length;)
        {
            int len = body[i + 1], at = i + 2;
            if (len == 0x81) (len, at) = (body[i + 2], i + 3);
            if (body[i] == 0x8E) macd = i;
            dos[body[i]] = body[at..(at + len)];
            i = at + len;
        }
        if (!dos.TryGetValue(0x8E, out var mac) || !Mac(_sMac!, [.. _ssc!, .. Pad(a[..4]), .. body[..macd]]).SequenceEqual(mac))
        {
            _ssc = null;
            return Sw(0x6988);
        }
        bool odd = a[1] == 0xB1;
        // An even INS carries its data in DO'87 (padding indicator first), an odd INS in DO'85 (ISO 7816-4, ICAO 9303-11).
        var data = !odd && dos.TryGetValue(0x87, out var d87) ? Unpad(Crypt(true, _sEnc!, d87[1..], decrypt: true))
            : odd && dos.TryGetValue(0x85, out var d85) ? Unpad(Crypt(true, _sEnc!, d85, decrypt: true)) : [];
        if (odd && data.Length < 3) return Sw(0x6988);
        byte[] answer = [];
        // Even INS: P1 bit 8 set means a short EF identifier in P1 and the offset in P2 (ISO 7816-4); odd INS: offset in DO'54.
        int sw = 0x9000, off = odd ? data[2..(2 + data[1])].Aggregate(0, (n, b) => n << 8 | b) : (a[2] & 0x80) != 0 ? a[3] : a[2] << 8 | a[3];
        int le = dos.TryGetValue(0x97, out var d97) ? (d97[0] is 0 ? 256 : d97[0]) : 256;
        var read = a[1] == 0xB0 && (a[2] & 0x80) != 0 ? _files.GetValueOrDefault(0x0100 | a[2] & 0x1F) : _file;
        if (a[1] == 0xA4 && _files.TryGetValue(data[0] << 8 | data[1], out var file)) _file = file;
        else if (a[1] == 0xA4) sw = 0x6A82;
        else if (a[1] is not (0xB0 or 0xB1)) sw = 0x6D00;
        else if (read == null) sw = 0x6A82;
        else if (off >= read.Length) sw = 0x6B00;
        else if (odd) answer = T(0x53, read[off..Math.Min(read.Length, off + (le - 2 < 0x80 ? le - 2 : le - 3))]);
        else answer = read[off..Math.Min(read.Length, off + le)];
        if (sw != 0x9000) return Sw(sw);
        Increment();
        byte[] r87 = answer.Length == 0 ? [] : odd ? T(0x85, Crypt(true, _sEnc!, Pad(answer))) : T(0x87, [1], Crypt(true, _sEnc!, Pad(answer)));
        byte[] r99 = [0x99, 0x02, 0x90, 0x00];
        return [.. r87, .. r99, 0x8E, 0x08, .. Mac(_sMac!, [.. _ssc!, .. r87, .. r99]), 0x90, 0x00];
    }

    void Increment()
    {
        for (int i = _ssc!.Length - 1; i >= 0 && ++_ssc[i] == 0; i--) { }
    }

    static byte[] Sod(params byte[][] dataGroups)
    {
        // LDSSecurityObject: version 0, SHA-256, then each data group's number and hash.
        var hashes = dataGroups.Select((dg, i) => T(0x30, T(0x02, [(byte)(i + 1)]), T(0x04, SHA256.HashData(dg)))).ToArray();
        var lds = T(0x30, T(0x02, [0]), T(0x30, T(0x06, [0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x01])), T(0x30, hashes));
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var now = DateTimeOffset.UtcNow;
        using var signer = new CertificateRequest("CN=Document Signer, C=UT", key, HashAlgorithmName.SHA256)
            .CreateSelfSigned(now.AddDays(-1), now.AddYears(1));
        var cms = new SignedCms(new ContentInfo(new Oid("2.23.136.1.1.1"), lds)); // id-icao-mrtd-security-ldsSecurityObject
        cms.ComputeSignature(new CmsSigner(signer) { IncludeOption = X509IncludeOption.EndCertOnly });
        return T(0x77, cms.Encode());
    }

    static byte[] Kdf(byte[] seed, byte counter) => SHA1.HashData([.. seed, 0, 0, 0, counter])[..16];

    static byte[] Crypt(bool cbc3, byte[] key, byte[] data, byte[]? iv = null, bool decrypt = false)
    {
        using SymmetricAlgorithm alg = cbc3 ? TripleDES.Create() : DES.Create();
        alg.Key = cbc3 ? [.. key, .. key[..8]] : key; // two-key 3DES: K1, K2, K1
        iv ??= new byte[8];
        return decrypt ? alg.DecryptCbc(data, iv, PaddingMode.None) : alg.EncryptCbc(data, iv, PaddingMode.None);
    }

    // ISO 9797-1 MAC algorithm 3 with padding method 2: single-DES CBC under K1, the last block under 3DES (K1, K2).
    static byte[] Mac(byte[] key, byte[] data)
    {
        var m = Pad(data);
        var h = m.Length > 8 ? Crypt(false, key[..8], m[..^8])[^8..] : new byte[8];
        return Crypt(true, key, m[^8..], h);
    }

    static byte[] Pad(byte[] d) => [.. d, 0x80, .. new byte[7 - d.Length % 8]];

    static byte[] Unpad(byte[] d) => d[..Array.LastIndexOf(d, (byte)0x80)];

    static byte[] Sw(int sw) => [(byte)(sw >> 8), (byte)sw];

    static byte[] Be32(int n) => [(byte)(n >> 24), (byte)(n >> 16), (byte)(n >> 8), (byte)n];

    static byte[] T(int tag, params byte[][] parts)
    {
        byte[] v = [.. parts.SelectMany(p => p)];
        byte[] len = v.Length < 0x80 ? [(byte)v.Length] : v.Length < 0x100 ? [0x81, (byte)v.Length] : [0x82, (byte)(v.Length >> 8), (byte)v.Length];
        byte[] t = tag > 0xFF ? [(byte)(tag >> 8), (byte)tag] : [(byte)tag];
        return [.. t, .. len, .. v];
    }
}
