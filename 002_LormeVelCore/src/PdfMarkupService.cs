using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.AcroForms;
using PdfSharp.Pdf.Annotations;
using PdfSharp.Pdf.IO;

namespace LormeVel.Core;

public sealed record PdfMarkup(int Page, MarkupKind Kind, double X1,
    double Y1, double X2, double Y2, string Text = "",
    double FontSize = 12, string FontFamily = "Arial",
    bool Bold = false, bool Italic = false, uint? Fill = null,
    uint? Stroke = null, uint Ink = 0xFF000000u,
    double? BorderWidth = null, byte[]? SymbolImage = null,
    MarkupAlignment Alignment = MarkupAlignment.Left,
    string FormValue = "", string FormOption = "Option1",
    bool FormSelected = false, bool FormRequired = false,
    bool FormMultiline = false, string? FormLabel = null,
    string FormChoices = "", string? FormExport = null)
{
    /// <summary>
    /// Kinds from Signature to FormList get opaque white, so this depends on those kinds staying
    /// next to each other in the enum. Other kinds default to 0, whose zero alpha means no visible
    /// fill.
    /// </summary>
    public uint FillArgb => Fill ??
        (Kind is MarkupKind.Highlight ? 0x55FFD600u :
        Kind is >= MarkupKind.Signature and
            <= MarkupKind.FormList ? 0xFFFFFFFFu : 0);

    public uint StrokeArgb => Stroke ?? 0xFFB30000u;

    /// <summary>
    /// Only the outline kinds, frames and arrows, get a default border of 2 points; every other
    /// kind defaults to none.
    /// </summary>
    public double StrokePoints => BorderWidth ??
        ((Kind is MarkupKind.Frame or MarkupKind.Arrow) ? 2 : 0);
}

public static class PdfMarkupService
{
    /// <summary>
    /// Alpha sits in the top byte, e.g. 0x55FFD600 gives A=85, R=255, G=214, B=0.
    /// </summary>
    static XColor ToColor(uint argb) => XColor.FromArgb(
        (int)(argb >> 24),
        (int)((argb >> 16) & 255),
        (int)((argb >> 8) & 255),
        (int)(argb & 255));

    public static void CheckEditablePage(string source, int pageIndex)
    {
        using var document = PdfReader.Open(
            source, PdfDocumentOpenMode.Modify);
        PdfFormGuard.Check(document);
        if (document.SecuritySettings.IsEncrypted)
            throw new NotSupportedException(
                "Geschützte PDF kann nicht bearbeitet werden.");
        var page = document.Pages[pageIndex];
        var media = page.MediaBox;
        // Any multiple of 360, including -360, passes as unrotated.
        if (page.Rotate % 360 != 0
            || Math.Abs(media.X1) > .001 || Math.Abs(media.Y1) > .001
            || ((PdfDictionary)page).Elements.ContainsKey("/UserUnit"))
            throw new NotSupportedException(
                "Spezielle Seitenkoordinaten werden noch nicht unterstützt.");
        // Only a CropBox stored on the page itself is compared with the MediaBox.
        if (((PdfDictionary)page).Elements.ContainsKey("/CropBox"))
        {
            var crop = page.CropBox;
            if (Math.Abs(crop.X1 - media.X1) > .001
                || Math.Abs(crop.Y1 - media.Y1) > .001
                || Math.Abs(crop.X2 - media.X2) > .001
                || Math.Abs(crop.Y2 - media.Y2) > .001)
                throw new NotSupportedException(
                    "Beschnittene Seiten werden noch nicht unterstützt.");
        }
    }
}
