/*
 * Parses BER-TLV bytes into a tree. ParseSequence walks a buffer with ReadTag and ReadLength and
 * copies each value into a Tlv, whose constructor parses that value into Children again when the
 * constructed bit is set. Find and FindAll search only descendants, never the node itself.
 * Malformed input does not make these parsers throw: parsing stops and keeps the entries already
 * read.
 */
using System;
using System.Collections.Generic;

namespace App.Services.Mrtd;

/// <summary>
/// Lightweight nested BER-TLV parser.
/// </summary>
public sealed class Tlv
{
    public int Tag { get; }
    public byte[] Value { get; }
    public bool IsConstructed { get; }
    public List<Tlv> Children { get; }

    public Tlv(int tag, byte[] value, bool isConstructed)
    {
        Tag = tag;
        Value = value;
        IsConstructed = isConstructed;
        // The whole tree is built eagerly on construction. A primitive node gets an empty list,
        // not null.
        Children = isConstructed ? ParseSequence(value) : new List<Tlv>();
    }

    /// <summary>Depth-first search for the first descendant with matching tag.</summary>
    public Tlv? Find(int tag)
    {
        // Pre-order search: a child is tested before its own descendants, so a match under an
        // earlier sibling wins over any match in later siblings.
        foreach (var c in Children)
        {
            if (c.Tag == tag) return c;
            var deep = c.Find(tag);
            if (deep != null) return deep;
        }
        return null;
    }

    /// <summary>Returns all descendants (at any depth) whose Tag equals the argument.</summary>
    public List<Tlv> FindAll(int tag)
    {
        var results = new List<Tlv>();
        foreach (var c in Children)
        {
            if (c.Tag == tag) results.Add(c);
            results.AddRange(c.FindAll(tag));
        }
        return results;
    }

    /// <summary>
    /// Parses a byte array that contains one or more consecutive TLV triples.
    /// 0x00/0xFF padding bytes are skipped; parsing stops at the first malformed entry.
    /// </summary>
    public static List<Tlv> ParseSequence(byte[] data)
    {
        var result = new List<Tlv>();
        int offset = 0;
        while (offset < data.Length)
        {
            // Padding is recognised only where a tag would start. A 0x00 or 0xFF inside a value is
            // copied as data.
            if (data[offset] == 0x00 || data[offset] == 0xFF)
            {
                offset++;
                continue;
            }
            var (tagVal, tagLen) = ReadTag(data, offset);
            if (tagVal < 0) break;
            offset += tagLen;

            var (len, lenLen) = ReadLength(data, offset);
            if (len < 0) break;
            offset += lenLen;

            // The subtraction form avoids overflow on a huge declared length. A value that runs
            // past the buffer ends parsing and drops that entry.
            if (len > data.Length - offset) break;
            var value = new byte[len];
            Array.Copy(data, offset, value, 0, len);
            offset += len;

            bool constructed = IsConstructedTag(tagVal, tagLen);
            result.Add(new Tlv(tagVal, value, constructed));
        }
        return result;
    }

    /// <summary>Convenience: parse a single TLV from the front of <paramref name="data"/>.</summary>
    public static Tlv? ParseOne(byte[] data)
    {
        var all = ParseSequence(data);
        return all.Count > 0 ? all[0] : null;
    }

    private static (int value, int len) ReadTag(byte[] data, int offset)
    {
        if (offset >= data.Length) return (-1, 0);
        int first = data[offset];
        // Multi-byte tags have lower 5 bits all set (0x1F).
        if ((first & 0x1F) != 0x1F) return (first, 1);

        int tag = first;
        int i = offset + 1;
        // Every tag byte, including the first, is shifted into the result, so 5F 1F gives 0x5F1F
        // with length 2. A byte with bit 0x80 set means another tag byte follows.
        do
        {
            if (i >= data.Length) return (-1, 0);
            tag = (tag << 8) | data[i];
            i++;
        } while ((data[i - 1] & 0x80) != 0);
        return (tag, i - offset);
    }

    public static (int length, int bytesUsed) ReadLength(byte[] data, int offset)
    {
        if (offset >= data.Length) return (-1, 0);
        int first = data[offset];
        // In short form, 0x00–0x7F is the length itself. In long form, the low 7 bits count the
        // length bytes, so 82 01 2C gives 300 with 3 bytes used. 0x80 gives numBytes 0 and is
        // rejected.
        if (first < 0x80) return (first, 1);

        int numBytes = first & 0x7F;
        if (numBytes == 0 || numBytes > data.Length - offset - 1) return (-1, 0);

        long length = 0;
        for (int i = 0; i < numBytes; i++)
        {
            length = (length << 8) | data[offset + 1 + i];
            if (length > int.MaxValue) return (-1, 0);
        }
        return ((int)length, 1 + numBytes);
    }

    private static bool IsConstructedTag(int tag, int tagLen)
    {
        // This selects the leading tag byte, which holds the constructed bit. For 0x7F61 with
        // tagLen 2, shifting right by 8 gives 0x7F; its 0x20 bit is set, so the tag is
        // constructed.
        int lastByte = tagLen == 1 ? tag : (tag >> ((tagLen - 1) * 8)) & 0xFF;
        return (lastByte & 0x20) != 0;
    }

    public override string ToString() =>
        $"Tlv(0x{Tag:X}, {Value.Length} bytes, {(IsConstructed ? "constructed" : "primitive")})";
}
