/*
 * Tests the identity-document path from machine-readable-zone (MRZ) text to chip contents.
 * MrzParser turns MRZ lines, even noisy ones, into fields with check-digit results. The document
 * number, birth date and expiry date it yields are the access key MrtdReader uses to read an
 * MrtdChip built from the same lines. Other tests drive SecureMessaging and the security-object
 * check directly, building chip answers by hand with MrtdCrypto.
 */
using App.Services;
using App.Services.Mrtd;
using Chip;
using Xunit;

namespace App.Tests;

/// <summary>An identity document's MRZ as text recognition gives it, and its chip read with the key the MRZ gives.</summary>
public class MrtdTests
{
    /// <summary>
    /// Two 44-character lines (TD3 layout); the second line holds the document number, nationality,
    /// birth date, sex and expiry, each followed by its check digit.
    /// </summary>
    static readonly string[] Passport = ["P<UTOHALVORSEN<<ERIK<JOHAN<<<<<<<<<<<<<<<<<<", "UC73819404UTO8803148M3406120UT48821739<<<<70"];
    static readonly string[] IdCard = ["I<UTOD23K458900<<<<<<<<<<<<<<<", "9509274F3104150UTO<<<<<<<<<<<8", "BERGSTROM<<LINNEA<MARIA<<<<<<<"];

    [Fact]
    public async Task ChipIsReadWithTheKeyItsMrzGivesAndRefusesAnotherDocumentsKey()
    {
        // The leading FF D8 FF is the JPEG start marker, which is why the reader reports
        // image/jpeg below; the 600 counting bytes only give the photo a length.
        byte[] face = [0xFF, 0xD8, 0xFF, .. Enumerable.Range(0, 600).Select(i => (byte)i)];
        var (mrz, ct) = (MrzParser.Parse(IdCard)!, TestContext.Current.CancellationToken);
        var doc = await MrtdReader.ReadDocumentAsync(new MrtdChip(IdCard, face), mrz.DocumentNumber, mrz.DateOfBirth, mrz.ExpiryDate, ct: ct);
        // The birth date comes back as YY-MM-DD, built from the MRZ's 950927.
        Assert.Equal(("BAC", "D23K45890", "LINNEA MARIA", "BERGSTROM", "95-09-27"),
            (doc.AccessMethod, doc.DocumentNumber, doc.FirstName, doc.LastName, doc.DateOfBirth));
        Assert.Equal(face, doc.FaceImageBytes);
        Assert.Equal(("image/jpeg", true), (doc.FaceImageMimeType, doc.PassiveAuthOk));

        // A photo past 32 KB: offsets above 7FFF go by READ BINARY with odd INS (B1, offset in DO'54).
        byte[] big = [0xFF, 0xD8, 0xFF, .. Enumerable.Range(0, 40_000).Select(i => (byte)(i * 7))];
        // The photo is 40,003 bytes, more than the 32,767 that 0x7FFF allows, so its last reads go
        // by the odd INS.
        var large = await MrtdReader.ReadDocumentAsync(new MrtdChip(IdCard, big), mrz.DocumentNumber, mrz.DateOfBirth, mrz.ExpiryDate, ct: ct);
        Assert.Equal(big, large.FaceImageBytes);
        Assert.True(large.PassiveAuthOk);

        // The chip holds the passport's MRZ while the key comes from the ID card, so access fails
        // and the reader throws.
        await Assert.ThrowsAsync<MrtdException>(() =>
            MrtdReader.ReadDocumentAsync(new MrtdChip(Passport, face), mrz.DocumentNumber, mrz.DateOfBirth, mrz.ExpiryDate, ct: ct));
    }

    [Fact]
    public void IdCardMrzGivesItsFields()
    {
        var mrz = MrzParser.Parse(IdCard)!;
        Assert.Equal(("D23K45890", "950927", "310415", "LINNEA MARIA", "BERGSTROM", "UTO", "Female", true),
            (mrz.DocumentNumber, mrz.DateOfBirth, mrz.ExpiryDate, mrz.FirstName, mrz.LastName, mrz.Nationality, mrz.Gender, mrz.ChecksumsValid));
        // TD2: the holder's nationality stands on line 2, apart from the issuing state on line 1.
        var td2 = MrzParser.Parse(["I<UTOLIE<<KARI<<<<<<<<<<<<<<<<<<<<<<", "K123456784NOR9001011F3001019<<<<<<<8"])!;
        // Each TD2 line is 36 characters, with the check digit straight after the nine-character
        // number.
        Assert.Equal(("K12345678", "KARI", "NOR", true), (td2.DocumentNumber, td2.FirstName, td2.Nationality, td2.ChecksumsValid));
    }

    [Fact]
    public void PassportMrzGivesItsFieldsAndAWrongCheckDigitIsTold()
    {
        var mrz = MrzParser.Parse(Passport)!;
        Assert.Equal(("UC7381940", "880314", "340612", "ERIK JOHAN", "HALVORSEN", "UTO", "Male", true),
            (mrz.DocumentNumber, mrz.DateOfBirth, mrz.ExpiryDate, mrz.FirstName, mrz.LastName, mrz.Nationality, mrz.Gender, mrz.ChecksumsValid));
        // Swaps the final composite check digit, 0, for 1, so the check fails although every field
        // still parses.
        Assert.False(MrzParser.Parse([Passport[0], Passport[1][..43] + "1"])!.ChecksumsValid);
        // A misread birth-date digit still gives a date; its check fails rather than another digit being changed to fit.
        var misread = MrzParser.Parse([Passport[0], Passport[1][..17] + "2" + Passport[1][18..]])!;
        // Index 17 is the fifth birth-date digit: 880314 becomes 880324, and the date's check
        // digit no longer matches.
        Assert.Equal(("880324", false), (misread.DateOfBirth, misread.ChecksumsValid));
    }

    [Fact]
    public void SecureMessagingKeepsAWarningsDataAndItsCounter()
    {
        byte[] kEnc = [.. Enumerable.Range(1, 16).Select(i => (byte)i)], kMac = [.. Enumerable.Range(40, 16).Select(i => (byte)i)];
        // The send-sequence counter starts at eight zero bytes, and each Wrap or Unwrap steps it
        // by one, so the first answer is MACed under 2 and the second under 4.
        var sm = new SecureMessaging(kEnc, kMac, new byte[8]);
        byte[] Answer(byte ssc, byte[] data, byte sw1, byte sw2)
        {
            var enc = MrtdCrypto.TripleDesEncrypt(kEnc, MrtdCrypto.Pad(data));
            byte[] dos = [0x87, (byte)(enc.Length + 1), 0x01, .. enc, 0x99, 0x02, sw1, sw2];
            // The MAC covers the 8-byte counter followed by DO'87 and DO'99, padded; DO'87 starts
            // with the padding-indicator byte 01 before the ciphertext.
            return [.. dos, 0x8E, 0x08, .. MrtdCrypto.RetailMac(kMac, MrtdCrypto.Pad([0, 0, 0, 0, 0, 0, 0, ssc, .. dos])), sw1, sw2];
        }
        // Reading past the end of a file: the chip answers 6282 with the last bytes, protected.
        sm.Wrap([0x00, 0xB0, 0x00, 0x10, 0x20]);
        // A 6282 answer must still be MAC-checked and decrypted, and its data and status both come
        // back.
        var (tail, sw1, sw2) = sm.Unwrap(Answer(2, [1, 2, 3], 0x62, 0x82));
        Assert.Equal<byte>([1, 2, 3, 0x62, 0x82], [.. tail, sw1, sw2]);
        sm.Wrap([0x00, 0xB0, 0x00, 0x00, 0x02]);
        // This MAC only verifies if unwrapping the warning also moved the counter on, from 2
        // through 3 to 4.
        Assert.Equal([9, 9], sm.Unwrap(Answer(4, [9, 9], 0x90, 0x00)).Data);
    }

    [Fact]
    public void SecurityObjectHashedWithSha512VerifiesItsDataGroup()
    {
        // Writes one DER element with a single length byte, so it only holds values up to 127
        // bytes; the largest here is 89.
        static byte[] T(byte tag, params byte[] value) => [tag, (byte)value.Length, .. value];
        byte[] dg1 = [0x61, 0x03, 0x5F, 0x1F, 0x00];
        // A minimal security object: version 0, the SHA-512 algorithm OID, and one entry that
        // pairs data group 1 with the SHA-512 hash of dg1.
        var sod = T(0x30, [.. T(0x02, 0), .. T(0x30, T(0x06, [0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x03])),
            .. T(0x30, T(0x30, [.. T(0x02, 1), .. T(0x04, System.Security.Cryptography.SHA512.HashData(dg1))]))]);
        // Null is passed as the second input, and only DG1 is checked.
        Assert.True(DataGroupParser.VerifyPassiveAuth(dg1, null, DataGroupParser.ParseSod(sod)));
    }

    [Fact]
    public void OcrNoiseInTheMrzIsMended()
    {
        var mrz = MrzParser.Parse(["PASSPORT", "p<utohalv0rsen«erik<johan<<<<<<<<<<<<<<<<<<", "UC738I940 4UTO88O3148M34O6120UT48821739<<<<70"])!;
        var clean = MrzParser.Parse(Passport)!;
        // Raw text and check results are taken from the clean parse, so every other field must
        // match exactly.
        Assert.Equal(clean, mrz with { RawMrz = clean.RawMrz, ChecksumsValid = true });
    }
}
