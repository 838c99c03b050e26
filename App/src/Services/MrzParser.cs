/*
 * Turns OCR text lines into MRZ fields by trying each consecutive window of lines against the
 * three ICAO layouts and keeping the best-scoring parse. Parse normalises and filters the lines,
 * then scores each three-line window as TD1 and each two-line window as both TD2 and TD3. Each
 * scorer adds structure points and then calls its layout parser. The parsers undo common OCR
 * letter/digit swaps, try check-digit-guided repairs on the document number and on impossible
 * dates, then validate every check digit, including the composite one. Shared state is limited to
 * static readonly lookup tables, so the calls need no setup or ordering.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace App.Services;

/// <summary>
/// MRZ (Machine Readable Zone) parser for ICAO 9303 travel documents.
/// Supports TD1 (3x30), TD2 (2x36), and TD3 (2x44) formats.
/// </summary>
public static class MrzParser
{
    public enum MrzFormat { Unknown, TD1, TD2, TD3 }

    /// <summary>
    /// Dates are six-character YYMMDD strings after repair. Gender is "Male", "Female" or null, and
    /// RawMrz holds the padded lines joined by newlines. ChecksumsValid is true only when the
    /// document, birth, expiry and composite check digits all match.
    /// </summary>
    public record MrzData(
        string DocumentNumber,
        string DateOfBirth,
        string ExpiryDate,
        string FirstName,
        string LastName,
        string Nationality,
        string? Gender,
        string RawMrz,
        bool ChecksumsValid = false);

    /// <summary>
    /// One scored reading of a window of lines. DebugNotes lists each point award, such as "+30
    /// all-len=44", joined by "; ".
    /// </summary>
    private sealed class MrzCandidate
    {
        public MrzFormat Format { get; init; }
        public int       Score  { get; init; }
        public MrzData?  Parsed { get; init; }
        public string[]  Lines  { get; init; } = [];
        public string    DebugNotes { get; init; } = "";
    }

    private static readonly Regex MrzLinePattern = new(@"^[A-Z0-9<]{28,46}$", RegexOptions.Compiled);

    /// <summary>Alpha→digit substitutions used when an OCR fix must produce a number.</summary>
    private static readonly Dictionary<char, char> AlphaToDigit = new()
    {
        ['O'] = '0', ['D'] = '0', ['Q'] = '0',
        ['I'] = '1', ['L'] = '1', ['J'] = '1',
        ['Z'] = '2', ['B'] = '8', ['S'] = '5',
        ['G'] = '6', ['T'] = '7', ['A'] = '4',
    };

    /// <summary>
    /// Reverse mapping used by FixLetters on nationality and name fields. Digits not listed, such
    /// as '3', pass through unchanged.
    /// </summary>
    private static readonly Dictionary<char, char> DigitToAlpha = new()
    {
        ['0'] = 'O', ['1'] = 'I', ['2'] = 'Z', ['5'] = 'S', ['8'] = 'B',
    };

    /// <summary>
    /// Common OCR visual confusions. MRZ uses specific fonts so real OCR
    /// errors are far more constrained than typical text OCR.
    /// </summary>
    private static readonly Dictionary<char, char[]> OcrConfusions = new()
    {
        ['O'] = ['0'],
        ['0'] = ['O', 'D', 'Q'],
        ['D'] = ['0'],
        ['Q'] = ['0'],
        ['I'] = ['1'],
        ['1'] = ['I', 'L', 'J'],
        ['L'] = ['1'],
        ['J'] = ['1'],
        ['Z'] = ['2'],
        ['2'] = ['Z'],
        ['B'] = ['8'],
        ['8'] = ['B'],
        ['S'] = ['5'],
        ['5'] = ['S'],
        ['G'] = ['6'],
        ['6'] = ['G'],
        ['T'] = ['7'],
        ['7'] = ['T'],
        ['A'] = ['4'],
        ['4'] = ['A'],
    };

    /// <summary>
    /// Weights for ICAO 9303 check digit calculation.
    /// </summary>
    private static readonly int[] Weights = [7, 3, 1];

    /// <summary>
    /// Attempts to parse MRZ data from OCR text.
    /// </summary>
    public static MrzData? Parse(string[] textLines)
    {
        // Null or empty input yields null rather than throwing.
        if (textLines == null || textLines.Length == 0)
            return null;

        // Normalisation leaves only A–Z, 0–9 and '<'. Lines outside 24–46 characters are dropped,
        // and the lines that remain are later padded with '<' or cut to the layout width.
        var candidateLines = textLines
            .Select(NormaliseMrzLine)
            .Where(l => !string.IsNullOrWhiteSpace(l))
            .Where(l => l.Length >= 24 && l.Length <= 46)
            .Where(l => l.All(c => char.IsAsciiLetterUpper(c) || char.IsAsciiDigit(c) || c == '<'))
            .ToList();

        // Every layout needs at least two lines.
        if (candidateLines.Count < 2)
            return null;

        var candidates = new List<MrzCandidate>();

        if (candidateLines.Count >= 3)
        {
            // Each consecutive triple is a TD1 window, so five lines give three windows, starting
            // at 0, 1 and 2.
            for (var i = 0; i <= candidateLines.Count - 3; i++)
            {
                var block = new[] { candidateLines[i], candidateLines[i + 1], candidateLines[i + 2] };
                candidates.Add(ScoreTd1(block));
            }
        }

        // Each consecutive pair is scored as both TD2 and TD3. Length and document-code points
        // decide which layout fits better.
        for (var i = 0; i <= candidateLines.Count - 2; i++)
        {
            var block = new[] { candidateLines[i], candidateLines[i + 1] };
            candidates.Add(ScoreTd2(block));
            candidates.Add(ScoreTd3(block));
        }

        // Candidates whose parser returned null are dropped. OrderByDescending is a stable sort,
        // so on a tie the candidate added first wins: TD1 windows first, then TD2 before TD3 for
        // each pair.
        var best = candidates
            .Where(c => c.Parsed is not null)
            .OrderByDescending(c => c.Score)
            .FirstOrDefault();

        // Scores reach at most 135 (50 + 30 + 10 + 15 + 10 + 20). The line-count 50 is always
        // earned from Parse, so reaching 70 needs 20 more, for example parse-ok plus a near-length
        // bonus.
        if (best is not null && best.Score >= 70)
            return best.Parsed;

        return null;
    }

    /// <summary>
    /// Extracts BAC fields directly from text lines.
    /// </summary>
    public static (string? docNumber, string? dob, string? expiry) ExtractBacFields(string[] textLines)
    {
        // Runs the full Parse. The three fields are returned even when ChecksumsValid is false,
        // and all three are null when no candidate reaches the threshold.
        var mrz = Parse(textLines);
        return mrz is not null
            ? (mrz.DocumentNumber, mrz.DateOfBirth, mrz.ExpiryDate)
            : (null, null, null);
    }

    // ── Format-specific parsers ─────────────────────────────────

    private static MrzCandidate ScoreTd1(string[] lines)
    {
        // Scoring: 50 for three lines (always met from Parse). Then 30 if every line is exactly 30
        // long, or else 10 if each is within two of 30. Then 10 for a leading I, A or C, 5 each
        // for the date and sex shapes, 10 if ParseTD1 succeeds, and 20 more if all its checksums
        // match.
        var s = 0;
        var notes = new List<string>();

        if (lines.Length == 3) { s += 50; notes.Add("+50 line-count=3"); }

        if (lines.All(l => l.Length == 30))      { s += 30; notes.Add("+30 all-len=30"); }
        else if (lines.All(l => Math.Abs(l.Length - 30) <= 2)) { s += 10; notes.Add("+10 len-within-2-of-30"); }

        if (lines[0].Length > 0 && "IAC".Contains(lines[0][0])) { s += 10; notes.Add($"+10 doc-code={lines[0][0]}"); }

        // Padding keeps index 7 and slice 8..14 in range for short lines.
        var l2 = PadOrTrim(lines[1], 30);
        // Shape checks run through FixDigits, so "B7O1I5" reads as "870115" and counts as a date.
        // They ignore check digits.
        if (IsPlausibleDate(FixDigits(l2[..6]))) { s += 5; notes.Add("+5 dob-structure"); }
        if ("MFX<".Contains(l2[7]))              { s += 5; notes.Add("+5 sex-structure"); }
        if (IsPlausibleDate(FixDigits(l2[8..14]))) { s += 5; notes.Add("+5 expiry-structure"); }

        var parsed = ParseTD1(PadOrTrim(lines[0], 30), PadOrTrim(lines[1], 30), PadOrTrim(lines[2], 30));
        if (parsed is not null)
        {
            s += 10; notes.Add("+10 parse-ok");
            if (parsed.ChecksumsValid) { s += 20; notes.Add("+20 checksums-valid"); }
        }

        return new MrzCandidate
        {
            Format = MrzFormat.TD1,
            Score = s,
            Lines = lines,
            Parsed = parsed,
            DebugNotes = string.Join("; ", notes),
        };
    }

    /// <summary>
    /// Same scheme as ScoreTd1 for 36-character lines, accepting I, A, C, P or V as the document
    /// code. Birth date, sex and expiry sit at positions 13–18, 20 and 21–26 of the second line.
    /// </summary>
    private static MrzCandidate ScoreTd2(string[] lines)
    {
        var s = 0;
        var notes = new List<string>();

        if (lines.Length == 2) { s += 50; notes.Add("+50 line-count=2"); }

        if (lines.All(l => l.Length == 36))      { s += 30; notes.Add("+30 all-len=36"); }
        else if (lines.All(l => Math.Abs(l.Length - 36) <= 2)) { s += 10; notes.Add("+10 len-within-2-of-36"); }

        var line1 = lines[0];
        if (line1.Length > 0 && "IACPV".Contains(line1[0])) { s += 10; notes.Add($"+10 doc-code={line1[0]}"); }

        var l2 = PadOrTrim(lines[1], 36);
        if (IsPlausibleDate(FixDigits(l2[13..19]))) { s += 5; notes.Add("+5 dob-structure"); }
        if ("MFX<".Contains(l2[20]))                { s += 5; notes.Add("+5 sex-structure"); }
        if (IsPlausibleDate(FixDigits(l2[21..27]))) { s += 5; notes.Add("+5 expiry-structure"); }

        var parsed = ParseTD2(PadOrTrim(lines[0], 36), PadOrTrim(lines[1], 36));
        if (parsed is not null)
        {
            s += 10; notes.Add("+10 parse-ok");
            if (parsed.ChecksumsValid) { s += 20; notes.Add("+20 checksums-valid"); }
        }

        return new MrzCandidate
        {
            Format = MrzFormat.TD2,
            Score = s,
            Lines = lines,
            Parsed = parsed,
            DebugNotes = string.Join("; ", notes),
        };
    }

    /// <summary>
    /// Same scheme for 44-character lines, but only a leading 'P' earns the document-code points,
    /// even though ParseTD3 also accepts 'V'.
    /// </summary>
    private static MrzCandidate ScoreTd3(string[] lines)
    {
        var s = 0;
        var notes = new List<string>();

        if (lines.Length == 2) { s += 50; notes.Add("+50 line-count=2"); }

        if (lines.All(l => l.Length == 44))      { s += 30; notes.Add("+30 all-len=44"); }
        else if (lines.All(l => Math.Abs(l.Length - 44) <= 2)) { s += 10; notes.Add("+10 len-within-2-of-44"); }

        var line1 = lines[0];
        if (line1.Length > 0 && line1[0] == 'P') { s += 10; notes.Add("+10 doc-code=P"); }

        // A longer line, such as one of 46 characters, is cut to 44 and loses its last two
        // characters.
        var l2 = PadOrTrim(lines[1], 44);
        if (IsPlausibleDate(FixDigits(l2[13..19]))) { s += 5; notes.Add("+5 dob-structure"); }
        if ("MFX<".Contains(l2[20]))                { s += 5; notes.Add("+5 sex-structure"); }
        if (IsPlausibleDate(FixDigits(l2[21..27]))) { s += 5; notes.Add("+5 expiry-structure"); }

        var parsed = ParseTD3(PadOrTrim(lines[0], 44), PadOrTrim(lines[1], 44));
        if (parsed is not null)
        {
            s += 10; notes.Add("+10 parse-ok");
            if (parsed.ChecksumsValid) { s += 20; notes.Add("+20 checksums-valid"); }
        }

        return new MrzCandidate
        {
            Format = MrzFormat.TD3,
            Score = s,
            Lines = lines,
            Parsed = parsed,
            DebugNotes = string.Join("; ", notes),
        };
    }

    // ── Format-specific parsing ────────────────────────────────

    private static MrzData? ParseTD3(string line1, string line2)
    {
        // Scorers pad to 44, so this only rejects direct calls with short lines.
        if (line1.Length < 44 || line2.Length < 44)
            return null;

        // Any other document code leaves the candidate unparsed, which removes it from selection
        // in Parse.
        if (line1[0] != 'P' && line1[0] != 'V')
            return null;

        // Nationality is positions 10–12 of the second line. Trailing filler is dropped, inner '<'
        // becomes a space, and listed digits become letters.
        var nationality = FixLetters(StripFiller(line2[10..13]));

        // Surname and given names occupy positions 5–43 of the first line.
        var (lastName, firstName) = SplitName(line1[5..44]);

        // The document number skips FixDigits because it may hold letters. Trimming trailing '<'
        // leaves its check sum unchanged, since filler counts as 0.
        var docNumberRaw  = TrimFiller(line2[0..9]);
        // A check character read as a letter, such as 'O', is mapped to its digit. An unmapped one
        // stays as it is and later fails validation.
        var docCheckRaw   = FixDigit(line2[9]);

        var dobRaw        = FixDigits(line2[13..19]);
        var dobCheckRaw   = FixDigit(line2[19]);

        var gender        = ParseGender(line2[20]);

        var expiryRaw     = FixDigits(line2[21..27]);
        var expiryCheckRaw = FixDigit(line2[27]);

        var docNumber    = CorrectWithCheckDigit(docNumberRaw, docCheckRaw);
        var dateOfBirth  = CorrectDateWithCheckDigit(dobRaw, dobCheckRaw);
        var expiryDate   = CorrectDateWithCheckDigit(expiryRaw, expiryCheckRaw);

        // A parse is rejected only if both dates are implausible. One bad date still yields data,
        // with ChecksumsValid false.
        if (!IsPlausibleDate(dateOfBirth) && !IsPlausibleDate(expiryDate))
            return null;

        // Validation runs on the repaired values against the same check characters.
        var docOk    = ValidateCheckDigit(docNumber,   docCheckRaw);
        var dobOk    = ValidateCheckDigit(dateOfBirth,  dobCheckRaw);
        var expiryOk = ValidateCheckDigit(expiryDate,   expiryCheckRaw);

        // The composite covers raw characters, not the repaired fields: document number and check
        // (0–9), birth date and check (13–19), and expiry, its check and the optional data
        // (21–42), all checked against position 43. A repaired digit therefore does not help this
        // check.
        var composite = line2[0..10] + line2[13..20] + line2[21..43];
        var compCheck = FixDigit(line2[43]);
        var compOk    = ValidateCheckDigit(composite, compCheck);

        var allValid = docOk && dobOk && expiryOk && compOk;

        return new MrzData(docNumber, dateOfBirth, expiryDate, firstName, lastName,
            nationality, gender, line1 + "\n" + line2, allValid);
    }

    /// <summary>
    /// Same field positions as ParseTD3, with names at 5–35 of the first line, but no document code
    /// is required.
    /// </summary>
    private static MrzData? ParseTD2(string line1, string line2)
    {
        if (line1.Length < 36 || line2.Length < 36)
            return null;

        var nationality = FixLetters(StripFiller(line2[10..13]));

        var (lastName, firstName) = SplitName(line1[5..36]);

        var docNumberRaw   = TrimFiller(line2[0..9]);
        var docCheckRaw    = FixDigit(line2[9]);

        var dobRaw         = FixDigits(line2[13..19]);
        var dobCheckRaw    = FixDigit(line2[19]);

        var gender         = ParseGender(line2[20]);

        var expiryRaw      = FixDigits(line2[21..27]);
        var expiryCheckRaw = FixDigit(line2[27]);

        var docNumber    = CorrectWithCheckDigit(docNumberRaw, docCheckRaw);
        var dateOfBirth  = CorrectDateWithCheckDigit(dobRaw, dobCheckRaw);
        var expiryDate   = CorrectDateWithCheckDigit(expiryRaw, expiryCheckRaw);

        if (!IsPlausibleDate(dateOfBirth) && !IsPlausibleDate(expiryDate))
            return null;

        var docOk    = ValidateCheckDigit(docNumber,   docCheckRaw);
        var dobOk    = ValidateCheckDigit(dateOfBirth,  dobCheckRaw);
        var expiryOk = ValidateCheckDigit(expiryDate,   expiryCheckRaw);

        // Same composite layout as TD3 but ending at position 34, with the check digit at 35.
        var composite = line2[0..10] + line2[13..20] + line2[21..35];
        var compCheck = FixDigit(line2[35]);
        var compOk    = ValidateCheckDigit(composite, compCheck);

        var allValid = docOk && dobOk && expiryOk && compOk;

        return new MrzData(docNumber, dateOfBirth, expiryDate, firstName, lastName,
            nationality, gender, line1 + "\n" + line2, allValid);
    }

    private static MrzData? ParseTD1(string line1, string line2, string line3)
    {
        // Line one holds a three-letter code at 2–4 and the document number with its check at
        // 5–14. Line two holds birth date, sex, expiry, a second three-letter code at 15–17 and
        // the composite check at 29. Line three is the name.
        if (line1.Length < 30 || line2.Length < 30 || line3.Length < 30)
            return null;

        var nationality = FixLetters(StripFiller(line1[2..5]));

        var docNumberRaw   = TrimFiller(line1[5..14]);
        var docCheckRaw    = FixDigit(line1[14]);

        var dobRaw         = FixDigits(line2[0..6]);
        var dobCheckRaw    = FixDigit(line2[6]);

        var gender         = ParseGender(line2[7]);

        var expiryRaw      = FixDigits(line2[8..14]);
        var expiryCheckRaw = FixDigit(line2[14]);

        var nationality2   = FixLetters(StripFiller(line2[15..18]));

        var (lastName, firstName) = SplitName(line3[0..30]);

        // The repaired values replace the raw ones, so the validation and the result below both
        // use them.
        docNumberRaw = CorrectWithCheckDigit(docNumberRaw, docCheckRaw);
        dobRaw       = CorrectDateWithCheckDigit(dobRaw, dobCheckRaw);
        expiryRaw    = CorrectDateWithCheckDigit(expiryRaw, expiryCheckRaw);

        if (!IsPlausibleDate(dobRaw) && !IsPlausibleDate(expiryRaw))
            return null;

        var docOk = ValidateCheckDigit(docNumberRaw, docCheckRaw);
        var dobOk = ValidateCheckDigit(dobRaw,        dobCheckRaw);
        var expOk = ValidateCheckDigit(expiryRaw,     expiryCheckRaw);

        // Composite: line one 5–29, plus line two 0–6, 8–14 and 18–28, checked against line two
        // position 29.
        var composite = line1[5..30] + line2[0..7] + line2[8..15] + line2[18..29];
        var compCheck = FixDigit(line2[29]);
        var compOk    = ValidateCheckDigit(composite, compCheck);

        var allValid = docOk && dobOk && expOk && compOk;

        // The code from line two is preferred. The code from line one is used only when that is
        // blank.
        return new MrzData(docNumberRaw, dobRaw, expiryRaw, firstName, lastName,
            nationality2.Length > 0 ? nationality2 : nationality,
            gender, $"{line1}\n{line2}\n{line3}", allValid);
    }

    // ── OCR character fixing ────────────────────────────────────

    public static string NormaliseMrzLine(string line)
    {
        // Brackets and guillemets become '<' or '>', and the loop below turns every '>' into '<',
        // so "«" and "»" both yield "<<". Uppercasing runs first, so lowercase accented letters
        // reach the switch in upper form.
        var withoutSpaces = line.Trim()
            .ToUpperInvariant()
            .Replace(" ", "")
            .Replace("«", "<<")
            .Replace("»", ">>")
            .Replace("‹", "<")
            .Replace("›", ">")
            .Replace("(", "<")
            .Replace(")", ">")
            .Replace("{", "<")
            .Replace("}", ">")
            .Replace("[", "<")
            .Replace("]", ">");

        var sb = new System.Text.StringBuilder(withoutSpaces.Length);
        // Characters no case matches, such as tabs or punctuation, are dropped, so the result
        // holds only A–Z, 0–9 and '<'.
        foreach (var c in withoutSpaces)
        {
            switch (c)
            {
                case >= 'A' and <= 'Z' or >= '0' and <= '9' or '<':
                    sb.Append(c);
                    break;

                case '>':
                    sb.Append('<');
                    break;

                // Ø and Ö become the digit 0, while Ò, Ó and Ô below become the letter O.
                case 'Ø':
                case 'Ö':
                    sb.Append('0');
                    break;

                case 'Ü':
                    sb.Append('U');
                    break;

                case 'Ä':
                case 'À':
                case 'Á':
                case 'Â':
                    sb.Append('A');
                    break;

                case 'È':
                case 'É':
                case 'Ê':
                case 'Ë':
                    sb.Append('E');
                    break;

                case 'Ì':
                case 'Í':
                case 'Î':
                case 'Ï':
                    sb.Append('I');
                    break;

                case 'Ò':
                case 'Ó':
                case 'Ô':
                    sb.Append('O');
                    break;

                case 'Ù':
                case 'Ú':
                case 'Û':
                    sb.Append('U');
                    break;

                case 'Ñ':
                    sb.Append('N');
                    break;

                case 'Ç':
                    sb.Append('C');
                    break;
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// Characters that are neither digits, '&lt;' nor table letters, such as 'C', are kept, so the
    /// result can still fail IsPlausibleDate.
    /// </summary>
    private static string FixDigits(string s)
    {
        var sb = new System.Text.StringBuilder(s.Length);
        foreach (var c in s)
        {
            if (char.IsAsciiDigit(c) || c == '<')
                sb.Append(c);
            else if (AlphaToDigit.TryGetValue(c, out var d))
                sb.Append(d);
            else
                sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Letters in AlphaToDigit become digits. Anything else, including '&lt;', is returned
    /// unchanged.
    /// </summary>
    private static char FixDigit(char c)
    {
        if (char.IsAsciiDigit(c)) return c;
        return AlphaToDigit.TryGetValue(c, out var d) ? d : c;
    }

    private static string FixLetters(string s)
    {
        var sb = new System.Text.StringBuilder(s.Length);
        foreach (var c in s)
        {
            if (c is >= 'A' and <= 'Z' or ' ' or '<')
                sb.Append(c);
            else if (DigitToAlpha.TryGetValue(c, out var l))
                sb.Append(l);
            else
                sb.Append(c);
        }
        return sb.ToString();
    }

    // ── ICAO 9303 check digit ───────────────────────────────────

    private static bool ValidateCheckDigit(string field, char checkChar)
    {
        // A check character that is not a digit always fails.
        var check = checkChar is >= '0' and <= '9' ? checkChar - '0' : -1;
        if (check < 0) return false;
        return ComputeCheckDigit(field) == check;
    }

    /// <summary>
    /// Letters count A=10 to Z=35, digits count at face value, and '&lt;' or anything else counts
    /// 0. Weights cycle 7, 3, 1 and the sum is taken mod 10. For "520727": 35+6+0+49+6+7 = 103, so
    /// the check digit is 3. An empty string gives 0.
    /// </summary>
    private static int ComputeCheckDigit(string input)
    {
        var sum = 0;
        for (var i = 0; i < input.Length; i++)
        {
            var c = input[i];
            var val = c switch
            {
                >= 'A' and <= 'Z' => c - 'A' + 10,
                >= '0' and <= '9' => c - '0',
                _ => 0,
            };
            sum += val * Weights[i % 3];
        }
        return sum % 10;
    }

    private static string CorrectWithCheckDigit(string field, char checkChar)
    {
        // An unreadable check character or an already matching field is returned as is.
        var expected = checkChar is >= '0' and <= '9' ? checkChar - '0' : -1;
        if (expected < 0 || ComputeCheckDigit(field) == expected)
            return field;

        // Only OCR-confusion swaps are tried, at up to two positions. The first match found wins;
        // otherwise the field is kept unchanged.
        var corrected = CorrectByCheckDigit(field, expected, maxChanges: 2, requirePlausibleDate: false);
        return corrected ?? field;
    }

    private static string CorrectDateWithCheckDigit(string date, char checkChar)
    {
        date = FixDigits(date);
        var expected = checkChar is >= '0' and <= '9' ? checkChar - '0' : -1;
        // A plausible date is left as read: every position has one digit that meets the check, so
        // a mismatch can't tell which digit is wrong, and the date's check then fails. Only an
        // implausible date, such as a month of 13, is searched.
        if (expected < 0 || IsPlausibleDate(date))
            return date;

        // Dates are searched with any digit at any position, and a result must also be a plausible
        // date.
        var corrected = CorrectByCheckDigit(date, expected, maxChanges: 2, requirePlausibleDate: true);
        return corrected ?? date;
    }

    /// <summary>
    /// Tries every single-character change in position order, then every pair of positions i&lt;j,
    /// and returns the first string that passes IsCandidateValid. A maxChanges above 2 behaves as
    /// 2. For a six-digit date in date mode that is up to 54 single and 1215 pair candidates. The
    /// first match need not be the only one.
    /// </summary>
    private static string? CorrectByCheckDigit(string value, int expectedCheck, int maxChanges, bool requirePlausibleDate)
    {
        if (maxChanges < 1 || value.Length == 0)
            return null;

        var chars = value.ToCharArray();

        for (var i = 0; i < chars.Length; i++)
        {
            var original = chars[i];
            foreach (var replacement in GetReplacementCandidates(original, requirePlausibleDate))
            {
                if (replacement == original)
                    continue;

                chars[i] = replacement;
                var candidate = new string(chars);
                if (IsCandidateValid(candidate, expectedCheck, requirePlausibleDate))
                    return candidate;
            }
            // Restores the position before moving on, so each candidate in this pass differs from
            // the input in one character.
            chars[i] = original;
        }

        if (maxChanges < 2)
            return null;

        for (var i = 0; i < chars.Length; i++)
        {
            var firstOriginal = chars[i];
            foreach (var firstReplacement in GetReplacementCandidates(firstOriginal, requirePlausibleDate))
            {
                if (firstReplacement == firstOriginal)
                    continue;

                chars[i] = firstReplacement;

                for (var j = i + 1; j < chars.Length; j++)
                {
                    var secondOriginal = chars[j];
                    foreach (var secondReplacement in GetReplacementCandidates(secondOriginal, requirePlausibleDate))
                    {
                        if (secondReplacement == secondOriginal)
                            continue;

                        chars[j] = secondReplacement;
                        var candidate = new string(chars);
                        if (IsCandidateValid(candidate, expectedCheck, requirePlausibleDate))
                            return candidate;
                    }
                    // Restores the inner position, so every pair candidate differs from the input
                    // only at positions i and j.
                    chars[j] = secondOriginal;
                }

                // The outer position is restored after its inner pass.
                chars[i] = firstOriginal;
            }
        }

        return null;
    }

    /// <summary>
    /// Date mode also requires the candidate to be a plausible date.
    /// </summary>
    private static bool IsCandidateValid(string candidate, int expectedCheck, bool requirePlausibleDate)
    {
        if (ComputeCheckDigit(candidate) != expectedCheck)
            return false;

        return !requirePlausibleDate || IsPlausibleDate(candidate);
    }

    /// <summary>
    /// Date mode ignores the original and offers all ten digits. Otherwise only the confusion
    /// table's entries are offered, so characters absent from it, such as 'K' or '&lt;', are never
    /// changed.
    /// </summary>
    private static char[] GetReplacementCandidates(char original, bool requirePlausibleDate)
    {
        if (requirePlausibleDate)
            return Enumerable.Range(0, 10).Select(i => (char)('0' + i)).ToArray();

        return OcrConfusions.TryGetValue(original, out var replacements)
            ? replacements
            : Array.Empty<char>();
    }

    /// <summary>
    /// Expects YYMMDD. The year is not checked, and any day from 1 to 31 passes in any month, so
    /// "990231" is accepted.
    /// </summary>
    private static bool IsPlausibleDate(string s)
    {
        if (s.Length != 6) return false;
        if (!int.TryParse(s, out _)) return false;
        var month = int.Parse(s[2..4]);
        var day   = int.Parse(s[4..6]);
        return month >= 1 && month <= 12 && day >= 1 && day <= 31;
    }

    // ── Helpers ─────────────────────────────────────────────────

    private static string StripFiller(string s)
        => s.TrimEnd('<').Replace("<", " ");

    /// <summary>
    /// Removes trailing '&lt;' only; inner filler stays.
    /// </summary>
    private static string TrimFiller(string s)
        => s.TrimEnd('<');

    /// <summary>
    /// Pads with '&lt;' or cuts to exactly len characters.
    /// </summary>
    private static string PadOrTrim(string s, int len)
        => s.Length < len ? s.PadRight(len, '<') : s[..len];

    /// <summary>
    /// Splits on "&lt;&lt;". The first segment is the surname and the second the given names, with
    /// single '&lt;' turned into spaces; later segments are ignored.
    /// "SMITH&lt;&lt;JOHN&lt;PAUL&lt;&lt;&lt;" gives ("SMITH", "JOHN PAUL"). Empty entries are
    /// removed, so a name part starting with "&lt;&lt;" puts the given names in the surname slot.
    /// </summary>
    private static (string lastName, string firstName) SplitName(string namePart)
    {
        var segments = namePart.Split("<<", StringSplitOptions.RemoveEmptyEntries);
        var last  = segments.Length > 0 ? StripFiller(segments[0]) : "";
        var first = segments.Length > 1 ? StripFiller(segments[1]) : "";
        return (FixLetters(last), FixLetters(first));
    }

    /// <summary>
    /// 'X', '&lt;' and any other character give null.
    /// </summary>
    private static string? ParseGender(char c)
        => c switch { 'F' => "Female", 'M' => "Male", _ => null };
}
