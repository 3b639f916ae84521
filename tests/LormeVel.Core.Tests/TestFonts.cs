using PdfSharp.Fonts;

namespace LormeVel.Core.Tests;

/// <summary>
/// Resolves every family to DejaVu Sans (bold and italic simulated), so tests can draw text on a
/// machine without the app's installed-font resolver.
/// </summary>
public sealed class TestFonts : IFontResolver
{
    static readonly object Gate = new();

    /// <summary>PDFsharp takes a resolver only once per process, so the first call sets it.</summary>
    public static void Install()
    {
        lock (Gate)
            if (GlobalFontSettings.FontResolver is not TestFonts) GlobalFontSettings.FontResolver = new TestFonts();
    }

    public FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic) =>
        new("DejaVuSans", bold, italic);

    public byte[] GetFont(string faceName) =>
        File.ReadAllBytes("/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf");
}
