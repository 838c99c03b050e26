using App.Services;
using App.Services.Mrtd;
using Chip;
using Xunit;

namespace App.Tests;

/// <summary>An identity document's MRZ as text recognition gives it, and its chip read with the key the MRZ gives.</summary>
public class MrtdTests
{
    /// <summary>
    /// The passport MRZ has two lines and the ID card MRZ has three. The chip below is built from
    /// one of them and opens only with the key derived from the same lines.
    /// </summary>
    static readonly string[] Passport = ["P<UTOHALVORSEN<<ERIK<JOHAN<<<<<<<<<<<<<<<<<<", "UC73819404UTO8803148M3406120UT48821739<<<<70"];
    static readonly string[] IdCard = ["I<UTOD23K458900<<<<<<<<<<<<<<<", "9509274F3104150UTO<<<<<<<<<<<8", "BERGSTROM<<LINNEA<MARIA<<<<<<<"];

    [Fact]
    public async Task ChipIsReadWithTheKeyItsMrzGivesAndRefusesAnotherDocumentsKey()
    {
        // FF D8 FF is the JPEG start marker, which is why the read image is reported as
        // image/jpeg.
        byte[] face = [0xFF, 0xD8, 0xFF, .. Enumerable.Range(0, 600).Select(i => (byte)i)];
        var (mrz, ct) = (MrzParser.Parse(IdCard)!, TestContext.Current.CancellationToken);
        var doc = await MrtdReader.ReadDocumentAsync(new MrtdChip(IdCard, face), mrz.DocumentNumber, mrz.DateOfBirth, mrz.ExpiryDate, ct: ct);
        Assert.Equal(("BAC", "D23K45890", "LINNEA MARIA", "BERGSTROM", "95-09-27"),
            (doc.AccessMethod, doc.DocumentNumber, doc.FirstName, doc.LastName, doc.DateOfBirth));
        Assert.Equal(face, doc.FaceImageBytes);
        Assert.Equal(("image/jpeg", true), (doc.FaceImageMimeType, doc.PassiveAuthOk));

        // A photo past 32 KB: offsets above 7FFF go by READ BINARY with odd INS (B1, offset in DO'54).
        byte[] big = [0xFF, 0xD8, 0xFF, .. Enumerable.Range(0, 40_000).Select(i => (byte)(i * 7))];
        var large = await MrtdReader.ReadDocumentAsync(new MrtdChip(IdCard, big), mrz.DocumentNumber, mrz.DateOfBirth, mrz.ExpiryDate, ct: ct);
        Assert.Equal(big, large.FaceImageBytes);
        Assert.True(large.PassiveAuthOk);

        // This chip is built from the passport's MRZ, but the key comes from the ID card's fields,
        // so access must fail with MrtdException.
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
        Assert.Equal(("K12345678", "KARI", "NOR", true), (td2.DocumentNumber, td2.FirstName, td2.Nationality, td2.ChecksumsValid));
    }

    [Fact]
    public void PassportMrzGivesItsFieldsAndAWrongCheckDigitIsTold()
    {
        var mrz = MrzParser.Parse(Passport)!;
        Assert.Equal(("UC7381940", "880314", "340612", "ERIK JOHAN", "HALVORSEN", "UTO", "Male", true),
            (mrz.DocumentNumber, mrz.DateOfBirth, mrz.ExpiryDate, mrz.FirstName, mrz.LastName, mrz.Nationality, mrz.Gender, mrz.ChecksumsValid));
        // The 44th character is replaced with "1", so ChecksumsValid must turn false even though
        // every field still parses.
        Assert.False(MrzParser.Parse([Passport[0], Passport[1][..43] + "1"])!.ChecksumsValid);
    }

    [Fact]
    public void OcrNoiseInTheMrzIsMended()
    {
        var mrz = MrzParser.Parse(["PASSPORT", "p<utohalv0rsen«erik<johan<<<<<<<<<<<<<<<<<<", "UC738I940 4UTO88O3148M34O6120UT48821739<<<<70"])!;
        var clean = MrzParser.Parse(Passport)!;
        // RawMrz keeps the noisy text and ChecksumsValid is overwritten, so this compares only the
        // mended fields.
        Assert.Equal(clean, mrz with { RawMrz = clean.RawMrz, ChecksumsValid = true });
    }
}
