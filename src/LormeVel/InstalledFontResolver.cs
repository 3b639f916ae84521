using System.IO;
using System.Windows;
using System.Windows.Media;
using PdfSharp.Fonts;

namespace LormeVel;

/// <summary>
/// Gives PDFsharp the installed Windows font files, and the preview the same families, so the
/// exported text uses the font shown on screen.
/// </summary>
internal sealed class InstalledFontResolver : IFontResolver
{
    private static readonly Lazy<string[]> Installed = new(() => Fonts.SystemFontFamilies.Select(f => f.Source)
        .Where(f => Face(f, false, false) != null).Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.OrdinalIgnoreCase).ToArray());

    /// <summary>The installed families PDFsharp can embed, sorted.</summary>
    internal static IReadOnlyList<string> Names => Installed.Value;

    /// <summary>A family that is not installed (or not embeddable) falls back to Arial.</summary>
    private static string Known(string family) => Names.Contains(family, StringComparer.OrdinalIgnoreCase) ? family : "Arial";

    internal static FontFamily PreviewFamily(string family) => new(Known(family));

    public FontResolverInfo? ResolveTypeface(string familyName, bool bold, bool italic)
        // PDFsharp cannot simulate bold, so a family without a bold face is written in its regular face.
        => Face(Known(familyName), bold, italic) is { } face ? new FontResolverInfo(face.Path, false, face.Italic) : null;

    /// <summary>The face name is the font file's path.</summary>
    public byte[]? GetFont(string faceName) => File.ReadAllBytes(faceName);

    /// <summary>
    /// The file WPF picks for the family and style, and whether italic must be simulated. Font
    /// collections (.ttc) are skipped, because PDFsharp cannot read them.
    /// </summary>
    private static (string Path, bool Italic)? Face(string family, bool bold, bool italic)
    {
        var typeface = new Typeface(new FontFamily(family), italic ? FontStyles.Italic : FontStyles.Normal, bold ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal);
        if (!typeface.TryGetGlyphTypeface(out var glyphs) || !glyphs.FontUri.IsFile) return null;
        var path = glyphs.FontUri.LocalPath;
        return path.EndsWith(".ttc", StringComparison.OrdinalIgnoreCase) ? null : (path, typeface.IsObliqueSimulated);
    }
}
