// Reads an identity document the way the platforms' NFC services do: the MRZ lines text recognition returned are
// parsed by MrzParser, whose document number, birth date and expiry are the key MrtdReader opens the chip with. The
// chip is the stand-in of stubs/Chip, made from the same MRZ and a face JPEG, or from another document's MRZ (the
// third argument) to show a key the chip refuses.
using App.Services;
using App.Services.Mrtd;
using Chip;

if (args.Length < 2)
{
    Console.WriteLine("usage: IdCardRead <mrz.txt> <face.jpg> [<mrz.txt of the document the chip belongs to>]");
    return 2;
}
var mrz = MrzParser.Parse(File.ReadAllLines(args[0]));
if (mrz == null)
{
    Console.WriteLine($"No MRZ found in {args[0]}.");
    return 1;
}
var lines = mrz.RawMrz.Split('\n');
Console.WriteLine($"MRZ {(lines.Length == 3 ? "TD1" : lines[0].Length == 44 ? "TD3" : "TD2")}, document type {lines[0][..2].TrimEnd('<')}");
Console.WriteLine($"  number {mrz.DocumentNumber}, name {mrz.FirstName} {mrz.LastName}, nationality {mrz.Nationality}, gender {mrz.Gender ?? "unspecified"}");
Console.WriteLine($"  born {mrz.DateOfBirth}, expires {mrz.ExpiryDate} (YYMMDD)");
Console.WriteLine(mrz.ChecksumsValid ? "  check digits hold" : "  check digits do NOT all hold: the MRZ is misread or not genuine");

var chipLines = args.Length > 2 ? MrzParser.Parse(File.ReadAllLines(args[2]))!.RawMrz.Split('\n') : lines;
var chip = new MrtdChip(chipLines, File.ReadAllBytes(args[1]));
try
{
    var doc = await MrtdReader.ReadDocumentAsync(chip, mrz.DocumentNumber, mrz.DateOfBirth, mrz.ExpiryDate);
    Console.WriteLine($"Chip opened with {doc.AccessMethod}");
    Console.WriteLine($"  DG1: number {doc.DocumentNumber}, name {doc.FirstName} {doc.LastName}, nationality {doc.Nationality}, gender {doc.Gender}");
    Console.WriteLine($"       born {doc.DateOfBirth}, expires {doc.ExpiryDate}, issued by {doc.IssuingCountry}");
    Console.WriteLine($"  DG2: photo {doc.FaceImageMimeType}, {doc.FaceImageBytes?.Length ?? 0} bytes");
    Console.WriteLine($"  passive authentication: {doc.PassiveAuthOk}");
    return 0;
}
catch (MrtdException e)
{
    Console.WriteLine($"The chip refused the key from this MRZ ({e.Message}): it is another document's, or the MRZ is misread.");
    return 1;
}
