/*
 * Parses and checks the two forms a signature string can take: a "png:" prefix followed by base64
 * PNG bytes, or base64 stroke data. PNG data is checked for length, the PNG file signature, an
 * IHDR chunk and image dimensions. Stroke data is decoded into point lists normalized to 0..1.
 * Validate picks the form by prefix and discards the result; invalid input ends in
 * InvalidDataException, or the FormatException Convert throws on bad base64.
 */
using System.Buffers.Binary;

namespace LormeVel.Core;

public static class SignaturePath
{
    /// <summary>
    /// Upper bound on the whole PNG string, checked before base64 decoding.
    /// </summary>
    public const int MaxDataLength = 1_400_000;

    public static bool IsPng(string data) => data.StartsWith("png:", StringComparison.Ordinal);

    public static byte[] PngBytes(string data)
    {
        if (!IsPng(data) || data.Length > MaxDataLength) throw new InvalidDataException("Ungültige PNG-Unterschrift.");
        var bytes = Convert.FromBase64String(data[4..]);
        // 33 bytes is the 8-byte signature plus a complete IHDR chunk; the chunk type must sit at
        // offset 12, with width and height following at 16 and 20.
        if (bytes.Length < 33 || bytes.Length > 1_048_576 || !bytes.AsSpan(0, 8).SequenceEqual(
            new byte[]{137,80,78,71,13,10,26,10}) || !bytes.AsSpan(12, 4).SequenceEqual("IHDR"u8))
            throw new InvalidDataException("Ungültige PNG-Unterschrift.");
        var width = BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(16, 4));
        var height = BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(20, 4));
        // Each side is capped at 2048 and the area at two million pixels: 1500 by 1300 passes,
        // 2048 by 1000 does not.
        if (width < 1 || height < 1 || width > 2048 || height > 2048 || (long)width * height > 2_000_000)
            throw new InvalidDataException("PNG-Unterschrift zu groß.");
        return bytes;
    }

    public static void Validate(string data)
    {
        if (IsPng(data)) { PngBytes(data); return; }
        Decode(data);
    }

    public static IReadOnlyList<(double X, double Y)[]> Decode(string data)
    {
        // 4000 base64 characters decode to at most 3000 bytes, the second limit below.
        if (string.IsNullOrEmpty(data) || data.Length > 4000) throw new InvalidDataException("Ungültige Unterschrift.");
        var bytes = Convert.FromBase64String(data);
        if (bytes.Length % 2 != 0 || bytes.Length > 3000) throw new InvalidDataException("Ungültige Unterschrift.");
        var strokes = new List<(double X, double Y)[]>();
        var line = new List<(double X, double Y)>();
        // A stroke with a single point is dropped.
        void Finish() { if (line.Count > 1) strokes.Add(line.ToArray()); line.Clear(); }
        for (var i = 0; i < bytes.Length; i += 2)
        {
            // Bytes come in x,y pairs; the pair 255,255 ends a stroke and a lone 255 is rejected,
            // so coordinates run 0..254.
            if (bytes[i] == 255 && bytes[i + 1] == 255) { Finish(); continue; }
            if (bytes[i] == 255 || bytes[i + 1] == 255) throw new InvalidDataException("Ungültige Unterschrift.");
            // Bytes 0,0 254,127 255,255 give one stroke from (0,0) to (1,0.5).
            line.Add((bytes[i] / 254.0, bytes[i + 1] / 254.0));
        }
        Finish();
        // Data holding only separators or single points yields no stroke and is refused.
        if (strokes.Count == 0) throw new InvalidDataException("Bitte eine Unterschrift zeichnen.");
        return strokes;
    }
}
