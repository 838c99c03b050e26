using System.Text;

namespace App.Services.DeviceServices;

// MrzKeyInfo carries the OCR'ed inputs needed to start an ICAO 9303 BAC/PACE
// session: document number, YYMMDD birth date and YYMMDD expiry date.
// Passed through the JS bridge as a JSON object.
public record MrzKeyInfo(string DocumentNumber, string DateOfBirth, string ExpiryDate);

// IdCardResult is the shape returned by both the OCR and the NFC passport
// read paths, so consumers handle it uniformly.
//
// PhotoBase64: portrait extracted from the chip or the captured image, or
// null when no photo could be extracted.
public record IdCardResult
{
    public string DocumentNumber { get; init; } = null!;

    public string FirstName { get; init; } = null!;

    public string LastName { get; init; } = null!;

    public string Nationality { get; init; } = null!;

    public string DateOfBirth { get; init; } = null!;

    public string Gender { get; init; } = null!;

    public string ExpiryDate { get; init; } = null!;

    public string IssuingCountry { get; init; } = null!;

    public string MrzText { get; init; } = null!;

    public string? PhotoBase64 { get; init; }
}

/// <summary>
/// Error defaults to null, so a result built from a status alone carries no detail.
/// </summary>
public readonly record struct NfcWriteResult(NfcWriteStatus Status, string? Error = null)
{
    public bool Ok => Status == NfcWriteStatus.Success;
}

// Pure-logic NDEF message builder producing a single Well-Known record
// (TNF 0x01). Two record shapes are produced:
//
//   - Short record (MB + ME + SR, payload < 256 bytes):
//       D1 01 [1-byte PayloadLength] [Type] [Payload]
//
//   - Normal record (MB + ME, payload >= 256 bytes):
//       C1 01 [4-byte big-endian PayloadLength] [Type] [Payload]
//
// Type byte values: U = URI, T = Text.
public static class NdefMessageBuilder
{
    // NFC Forum URI identifier codes. Index values must stay stable — the
    // index is written as the first payload byte of a URI record.
    static readonly string[] UriPrefixes = new[]
    {
        "",
        "http://www.",
        "https://www.",
        "http://",
        "https://",
        "tel:",
        "mailto:",
    };

    // Build a NDEF message containing a single Well-Known URI record (TNF 0x01,
    // type "U"), abbreviating the longest matching prefix to its code.
    public static byte[] BuildUriMessage(string uri)
    {
        // Find the longest matching URI prefix (skip index 0 = empty string,
        // which always matches).
        byte bestIndex = 0;
        for (int i = 1; i < UriPrefixes.Length; i++)
        {
            if (uri.StartsWith(UriPrefixes[i], StringComparison.Ordinal)
                && UriPrefixes[i].Length > UriPrefixes[bestIndex].Length)
            {
                bestIndex = (byte)i;
            }
        }

        byte[] utf8 = Encoding.UTF8.GetBytes(uri[UriPrefixes[bestIndex].Length..]);

        byte[] payload = new byte[1 + utf8.Length];
        // The array position is the code written here, so reordering UriPrefixes changes the bytes
        // on the tag.
        payload[0] = bestIndex;
        utf8.CopyTo(payload, 1);

        // 0x55 is ASCII 'U', the URI record type.
        return BuildSingleRecordMessage(0x55, payload);
    }

    // Build a NDEF message containing a single Well-Known UTF-8 text record
    // (TNF 0x01, type "T"). `languageCode` is a language code such as "en";
    // its length goes in the status byte at payload start, followed by the
    // code and the UTF-8 text.
    public static byte[] BuildTextMessage(string text, string languageCode = "en")
    {
        // Encoding.ASCII turns any non-ASCII character into '?'.
        byte[] langBytes = Encoding.ASCII.GetBytes(languageCode);
        byte[] utf8 = Encoding.UTF8.GetBytes(text);

        byte[] payload = new byte[1 + langBytes.Length + utf8.Length];
        // For a short code the status byte is just its length, so the UTF-16 flag bit stays clear
        // and the text reads as UTF-8. Example: "en" and "Hi" give 02 65 6E 48 69.
        payload[0] = (byte)langBytes.Length;
        langBytes.CopyTo(payload, 1);
        utf8.CopyTo(payload, 1 + langBytes.Length);

        // 0x54 is ASCII 'T', the Text record type.
        return BuildSingleRecordMessage(0x54, payload);
    }

    // Build a NDEF message holding a single empty record.
    public static byte[] BuildEmptyMessage()
    {
        // With type length and payload length both 0, no type or payload bytes follow.
        return new byte[] { 0xD0, 0x00, 0x00 }; // MB+ME+SR, TNF=0 (Empty).
    }

    // Wraps a single-record payload into the NDEF record: Header + Type-Length
    // + Payload-Length + Type + Payload. SR=1 for payload < 256; SR=0 otherwise.
    static byte[] BuildSingleRecordMessage(byte wellKnownType, byte[] payload)
    {
        // A short record has a single length byte, which holds only 0 to 255.
        if (payload.Length < 256)
        {
            // Example: a 5-byte payload gives a 9-byte message with 4 header bytes.
            byte[] result = new byte[1 + 1 + 1 + 1 + payload.Length];
            result[0] = 0xD1; // MB+ME+SR+TNF(1)
            result[1] = 0x01; // type length 1
            result[2] = (byte)payload.Length;
            result[3] = wellKnownType;
            payload.CopyTo(result, 4);
            return result;
        }
        else
        {
            // A normal record has a 7-byte header: flags, type length, four length bytes and the
            // type.
            byte[] result = new byte[1 + 1 + 4 + 1 + payload.Length];
            result[0] = 0xC1; // MB+ME+TNF(1) (no SR)
            result[1] = 0x01;
            // 4-byte big-endian Payload-Length.
            result[2] = (byte)((payload.Length >> 24) & 0xFF);
            result[3] = (byte)((payload.Length >> 16) & 0xFF);
            result[4] = (byte)((payload.Length >> 8) & 0xFF);
            result[5] = (byte)(payload.Length & 0xFF);
            result[6] = wellKnownType;
            payload.CopyTo(result, 7);
            return result;
        }
    }
}
