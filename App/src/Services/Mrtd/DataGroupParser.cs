/*
 * Turns raw ICAO 9303 chip files into usable values: DG1 yields identity fields from the MRZ, DG2
 * yields a face image, and the SOD yields the expected hash for each data group. ParseDg1 reads
 * TLV tags down to the MRZ text, then picks TD1, TD2 or TD3 by the text's length and slices fixed
 * positions. ParseDg2 walks nested biometric templates and finds the image by magic bytes or a FAC
 * header offset. ParseSod's result is the input VerifyPassiveAuth needs to check DG1 and DG2
 * hashes. The class keeps no state, and the public parsers return null instead of throwing.
 */
using System.Security.Cryptography;

namespace App.Services.Mrtd;

/// <summary>
/// Parses ICAO 9303 Data Groups from decrypted MRTD file contents.
/// </summary>
public static class DataGroupParser
{
    // ─── DG1: Document data / MRZ ────────────────────────────────────────────

    public sealed class Dg1Result
    {
        public string DocumentNumber { get; init; }
        public string LastName { get; init; }
        public string FirstName { get; init; }
        public string Nationality { get; init; }
        /// <summary>
        /// If the cleaned field is not exactly six characters it is stored unchanged; the two-digit
        /// year carries no century.
        /// </summary>
        public string DateOfBirth { get; init; }    // yy-MM-dd
        public string Gender { get; init; }          // Male / Female / null
        public string ExpiryDate { get; init; }      // yy-MM-dd
        public string IssuingCountry { get; init; }
        /// <summary>
        /// Filled only from TD1's line-one optional area or TD3's line-two optional area; TD2
        /// leaves it null.
        /// </summary>
        public string PersonalNumber { get; init; }
        /// <summary>
        /// Always holds the trimmed MRZ text, even when its length matches no format, in which case
        /// every other field stays null.
        /// </summary>
        public string MrzText { get; init; } = "";
    }

    /// <summary>
    /// Parses DG1 raw bytes: TAG 0x61 → TAG 0x5F1F (MRZ text).
    /// </summary>
    public static Dg1Result ParseDg1(byte[] data)
    {
        // Any exception from TLV parsing or decoding is swallowed and reported as null, the same
        // as a missing tag.
        try
        {
            var tlvs = Tlv.ParseSequence(data);
            var dg1 = tlvs.FirstOrDefault(t => t.Tag == 0x61);
            if (dg1 == null) return null;

            var mrzTag = dg1.Find(0x5F1F);
            if (mrzTag == null) return null;

            var mrzBytes = mrzTag.Value;
            // Trim strips only whitespace, so '<' filler survives and the exact lengths the
            // positional parsers depend on are kept.
            var mrzText = System.Text.Encoding.ASCII.GetString(mrzBytes).Trim();

            return ParseMrzToIdentity(mrzText);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Parses MRZ text (TD1 = 3×30 chars, TD2 = 2×36 chars, TD3 = 2×44 chars) into identity fields.
    /// </summary>
    private static Dg1Result ParseMrzToIdentity(string mrzText)
    {
        var result = new Dg1Result { MrzText = mrzText };

        // The format is chosen by total length alone; for example 88 characters become two
        // 44-character lines for TD3. Text with embedded line breaks has another length and falls
        // through to the MrzText-only result.
        if (mrzText.Length == 90) // TD1 (ID cards)
        {
            var lines = new[] { mrzText[..30], mrzText[30..60], mrzText[60..90] };
            return ParseTd1(lines, result);
        }
        if (mrzText.Length == 72) // TD2
        {
            var lines = new[] { mrzText[..36], mrzText[36..72] };
            return ParseTd2(lines, result);
        }
        if (mrzText.Length == 88) // TD3 (passports)
        {
            var lines = new[] { mrzText[..44], mrzText[44..88] };
            return ParseTd3(lines, result);
        }
        return result;
    }

    private static Dg1Result ParseTd1(string[] lines, Dg1Result template)
    {
        var l1 = lines[0];
        var l2 = lines[1];
        var l3 = lines[2];

        // In TD1 the names take all of line three; line two is read with the check-digit positions
        // 6 and 14 stepped over.
        var (lastName, firstName) = ParseNames(l3[..30]);

        return new Dg1Result
        {
            MrzText = template.MrzText,
            IssuingCountry = Clean(l1[2..5]),
            DocumentNumber = Clean(l1[5..14]),
            DateOfBirth = FormatDate(Clean(l2[0..6])),
            Gender = ParseGender(l2[7]),
            ExpiryDate = FormatDate(Clean(l2[8..14])),
            Nationality = Clean(l2[15..18]),
            LastName = lastName,
            FirstName = firstName,
            PersonalNumber = Clean(l1[15..30])
        };
    }

    private static Dg1Result ParseTd2(string[] lines, Dg1Result template)
    {
        var l1 = lines[0];
        var l2 = lines[1];

        // TD2 names follow the 2-character code and 3-character issuer on line one; line two
        // shares TD3's layout, with check digits at 9, 19 and 27 not read.
        var (lastName, firstName) = ParseNames(l1[5..36]);

        return new Dg1Result
        {
            MrzText = template.MrzText,
            IssuingCountry = Clean(l1[2..5]),
            DocumentNumber = Clean(l2[0..9]),
            Nationality = Clean(l2[10..13]),
            DateOfBirth = FormatDate(Clean(l2[13..19])),
            Gender = ParseGender(l2[20]),
            ExpiryDate = FormatDate(Clean(l2[21..27])),
            LastName = lastName,
            FirstName = firstName
        };
    }

    private static Dg1Result ParseTd3(string[] lines, Dg1Result template)
    {
        var l1 = lines[0];
        var l2 = lines[1];

        // Same line-two layout as TD2 plus the personal number at 28..42; the final characters
        // after it are not read.
        var (lastName, firstName) = ParseNames(l1[5..44]);

        return new Dg1Result
        {
            MrzText = template.MrzText,
            IssuingCountry = Clean(l1[2..5]),
            DocumentNumber = Clean(l2[0..9]),
            Nationality = Clean(l2[10..13]),
            DateOfBirth = FormatDate(Clean(l2[13..19])),
            Gender = ParseGender(l2[20]),
            ExpiryDate = FormatDate(Clean(l2[21..27])),
            LastName = lastName,
            FirstName = firstName,
            PersonalNumber = Clean(l2[28..42])
        };
    }

    private static (string lastName, string firstName) ParseNames(string field)
    {
        // Names are separated by "<<", with single "<" replacing spaces
        field = field.Trim('<');
        // Only the first "<<" splits; e.g. "SMITH<<JOHN<PAUL<<<" trims to "SMITH<<JOHN<PAUL",
        // giving "SMITH" and "JOHN PAUL".
        var parts = field.Split("<<", 2);
        var last = parts[0].Replace('<', ' ').Trim();
        // A field without "<<" gives the whole text as last name and an empty first name.
        var first = parts.Length > 1 ? parts[1].Replace('<', ' ').Trim() : "";
        return (last, first);
    }

    /// <summary>
    /// Interior '&lt;' becomes a space before trimming, so "D23&lt;&lt;&lt;&lt;&lt;&lt;" gives
    /// "D23" and "A&lt;B" gives "A B".
    /// </summary>
    private static string Clean(string s) => s.Replace('<', ' ').Trim();

    /// <summary>
    /// Any other character, including '&lt;' filler or 'X', gives null.
    /// </summary>
    private static string ParseGender(char c) => c switch
    {
        'M' => "Male",
        'F' => "Female",
        _ => null
    };

    /// <summary>
    /// Converts YYMMDD to YY-MM-DD.
    /// </summary>
    private static string FormatDate(string yymmdd)
    {
        // For example "850312" becomes "85-03-12"; an empty field or one of another length is
        // returned as is.
        if (string.IsNullOrWhiteSpace(yymmdd) || yymmdd.Length != 6) return yymmdd;
        var yy = yymmdd[..2];
        var mm = yymmdd.Substring(2, 2);
        var dd = yymmdd.Substring(4, 2);
        return $"{yy}-{mm}-{dd}";
    }

    // ─── DG2: Face image ──────────────────────────────────────────────────────

    public sealed class Dg2Result
    {
        /// <summary>
        /// An empty array and JPEG are only defaults; every result built by ExtractFaceImage sets
        /// both.
        /// </summary>
        public byte[] ImageBytes { get; init; } = [];
        public string MimeType { get; init; } = "image/jpeg";
    }

    /// <summary>
    /// Parses DG2 raw bytes: TAG 0x75 → TAG 0x7F61 → TAG 0x7F60 → TAG 0x5F2E/0x7F2E (biometric data).
    /// Detects JPEG (FF D8 FF) or JPEG2000 (0x0000000C 6A 50) by magic bytes.
    /// </summary>
    public static Dg2Result ParseDg2(byte[] data)
    {
        try
        {
            // Each nesting level must exist; the first missing level, or an empty data block, ends
            // the parse with null.
            var tlvs = Tlv.ParseSequence(data);
            var dg2 = tlvs.FirstOrDefault(t => t.Tag == 0x75);
            if (dg2 == null) return null;

            var bCd = dg2.Find(0x7F61);
            if (bCd == null) return null;

            var biometricInfo = bCd.Find(0x7F60);
            if (biometricInfo == null) return null;

            // Biometric data block: 5F2E or 7F2E
            var bioDataBlock = biometricInfo.Find(0x5F2E) ?? biometricInfo.Find(0x7F2E);
            if (bioDataBlock == null) return null;

            var raw = bioDataBlock.Value;
            if (raw.Length == 0) return null;

            return ExtractFaceImage(raw);
        }
        catch
        {
            return null;
        }
    }

    private static Dg2Result ExtractFaceImage(byte[] bioDataBlock)
    {
        // Search for JPEG magic bytes
        int jpegOffset = FindBytes(bioDataBlock, [0xFF, 0xD8, 0xFF]);
        // JPEG is searched first and wins even if JPEG2000 markers occur earlier; the image runs
        // from the first match to the end of the block, dropping any header before it.
        if (jpegOffset >= 0)
            return new Dg2Result { ImageBytes = bioDataBlock[jpegOffset..], MimeType = "image/jpeg" };

        // Search for JPEG2000 magic bytes
        int jp2Offset = FindBytes(bioDataBlock, [0x00, 0x00, 0x00, 0x0C, 0x6A, 0x50]);
        if (jp2Offset >= 0)
            return new Dg2Result { ImageBytes = bioDataBlock[jp2Offset..], MimeType = "image/jp2" };

        // Also check for FAC record (ISO 19794-5) containing image data
        // FAC header starts with "FAC" (0x46 0x41 0x43)
        if (bioDataBlock.Length > 46 && bioDataBlock[0] == 0x46 && bioDataBlock[1] == 0x41 &&
            bioDataBlock[2] == 0x43)
        {
            // Reached only when neither magic sequence occurs. The image count is big-endian at
            // bytes 18–19; e.g. a count of 2 gives a start of 34 + 16 + 12 = 62. The length check
            // above keeps bytes 18 and 19 in range.
            int imageCount = (bioDataBlock[18] << 8) | bioDataBlock[19];
            int imageRecordStart = 34 + imageCount * 8 + 12;
            if (imageRecordStart < bioDataBlock.Length)
            {
                var imageBytes = bioDataBlock[imageRecordStart..];
                var mime = DetectImageType(imageBytes);
                return new Dg2Result { ImageBytes = imageBytes, MimeType = mime };
            }
        }

        // Without a recognised marker or header the whole block is returned, labelled JPEG unless
        // DetectImageType finds the JPEG2000 bytes.
        return new Dg2Result { ImageBytes = bioDataBlock, MimeType = DetectImageType(bioDataBlock) };
    }

    private static string DetectImageType(byte[] data)
    {
        if (data.Length >= 3 && data[0] == 0xFF && data[1] == 0xD8 && data[2] == 0xFF)
            return "image/jpeg";
        // Only bytes 3–5 are compared here; anything unrecognised is labelled JPEG.
        if (data.Length >= 6 && data[3] == 0x0C && data[4] == 0x6A && data[5] == 0x50)
            return "image/jp2";
        return "image/jpeg";
    }

    private static int FindBytes(byte[] haystack, byte[] needle)
    {
        // Returns the first match index; a needle longer than the haystack skips the loop and
        // gives -1.
        for (int i = 0; i <= haystack.Length - needle.Length; i++)
        {
            bool found = true;
            for (int j = 0; j < needle.Length; j++)
            {
                if (haystack[i + j] != needle[j]) { found = false; break; }
            }
            if (found) return i;
        }
        return -1;
    }

    // ─── SOD: Document security object ────────────────────────────────────────

    public sealed class SodResult
    {
        /// <summary>Hash algorithm used (e.g. "SHA-256", "SHA-1").</summary>
        public string HashAlgorithm { get; init; } = "";

        /// <summary>Map of Data Group number → expected hash bytes from SOD.</summary>
        public Dictionary<int, byte[]> DataGroupHashes { get; init; } = new();
    }

    /// <summary>
    /// Parses a raw SOD (CMS SignedData) and extracts Data Group hashes.
    /// Simplified ASN.1 walk instead of full PKCS#7 parsing.
    /// </summary>
    public static SodResult ParseSod(byte[] data)
    {
        try
        {
            // The parsed sequence only checks that the data starts with a readable TLV;
            // ExtractSodHashes parses the raw bytes again itself.
            var tlvs = Tlv.ParseSequence(data);
            var contentInfo = tlvs.FirstOrDefault();
            if (contentInfo == null) return null;

            return ExtractSodHashes(data);
        }
        catch
        {
            return null;
        }
    }

    private static SodResult ExtractSodHashes(byte[] data)
    {
        // Scan for hash algorithm OID to identify algorithm
        string hashAlg = "SHA-256"; // most common
        // The OIDs are tried in this order, so if several occur SHA-256 wins, and with none found
        // the default SHA-256 stays.
        if (FindBytes(data, [0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x01]) >= 0)
            hashAlg = "SHA-256";
        else if (FindBytes(data, [0x2B, 0x0E, 0x03, 0x02, 0x1A]) >= 0)
            hashAlg = "SHA-1";
        else if (FindBytes(data, [0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x02]) >= 0)
            hashAlg = "SHA-384";
        else if (FindBytes(data, [0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x03]) >= 0)
            hashAlg = "SHA-512";

        // Find data group hash entries: SEQUENCE { INTEGER(dgNum), OCTET STRING(hash) }
        var dgHashes = new Dictionary<int, byte[]>();
        FindDataGroupHashes(Tlv.ParseSequence(data), dgHashes);

        // No (INTEGER, OCTET STRING) pair found gives null, indistinguishable for callers from a
        // parse failure.
        if (dgHashes.Count == 0)
            return null;

        return new SodResult { HashAlgorithm = hashAlg, DataGroupHashes = dgHashes };
    }

    /// <summary>
    /// Walks the TLV tree depth-first: SEQUENCEs are tested for the pair pattern, and other
    /// constructed values or OCTET STRINGs have their contents parsed as TLVs and searched.
    /// </summary>
    private static void FindDataGroupHashes(IList<Tlv> tlvs, Dictionary<int, byte[]> hashes)
    {
        foreach (var tlv in tlvs)
        {
            // The LDSSecurityObject is eContent, DER-encoded inside an OCTET STRING (ICAO 9303-10).
            if (!tlv.IsConstructed && tlv.Tag != 0x04) continue;

            // Pattern: SEQUENCE { INTEGER(number), OCTET STRING(hash) }
            if (tlv.Tag == 0x30)
            {
                var inner = Tlv.ParseSequence(tlv.Value);
                if (inner.Count >= 2 &&
                    inner[0].Tag == 0x02 &&  // INTEGER (DG number)
                    inner[1].Tag == 0x04)    // OCTET STRING (hash)
                {
                    // Parse integer value
                    int dgNum = 0;
                    // Big-endian accumulation: value bytes 01 give 1, bytes 01 02 give 258.
                    foreach (var b in inner[0].Value)
                        dgNum = (dgNum << 8) | b;

                    // TryAdd keeps the first hash found for a group number; later duplicates are
                    // ignored.
                    hashes.TryAdd(dgNum, inner[1].Value);
                }
                else
                {
                    // A SEQUENCE not matching the pair pattern, such as the list holding all
                    // pairs, is searched one level deeper.
                    FindDataGroupHashes(inner, hashes);
                }
            }
            else
            {
                FindDataGroupHashes(Tlv.ParseSequence(tlv.Value), hashes);
            }
        }
    }

    // ─── Passive Authentication ───────────────────────────────────────────────

    /// <summary>
    /// Compares computed hashes of DG1 and DG2 against hashes stored in SOD.
    /// Returns true if all available hashes match.
    /// </summary>
    public static bool VerifyPassiveAuth(byte[] dg1Bytes, byte[] dg2Bytes, SodResult sod)
    {
        // A SOD that is missing or has no hashes can never pass.
        if (sod == null || sod.DataGroupHashes.Count == 0)
            return false;

        try
        {
            // An unrecognised algorithm name falls back to SHA-256. The same instance is reused
            // below, since ComputeHash starts a fresh digest on each call.
            using var hashAlg = sod.HashAlgorithm switch
            {
                "SHA-1" => (HashAlgorithm)SHA1.Create(),
                "SHA-256" => SHA256.Create(),
                "SHA-384" => SHA384.Create(),
                "SHA-512" => SHA512.Create(),
                _ => SHA256.Create()
            };

            // A group is checked only when both its bytes and its SOD hash exist, so true is
            // returned even when no comparison ran.
            if (dg1Bytes != null && sod.DataGroupHashes.TryGetValue(1, out var expectedDg1))
            {
                var computed = hashAlg.ComputeHash(dg1Bytes);
                // FixedTimeEquals also returns false when the lengths differ, e.g. a 20-byte SHA-1
                // digest against a 32-byte stored hash.
                if (!CryptographicOperations.FixedTimeEquals(computed, expectedDg1))
                    return false;
            }

            if (dg2Bytes != null && sod.DataGroupHashes.TryGetValue(2, out var expectedDg2))
            {
                var computed = hashAlg.ComputeHash(dg2Bytes);
                if (!CryptographicOperations.FixedTimeEquals(computed, expectedDg2))
                    return false;
            }

            return true;
        }
        catch
        {
            // A failure while creating the hash or hashing counts as verification failure.
            return false;
        }
    }
}
