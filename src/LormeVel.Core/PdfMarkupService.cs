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
        CheckPage(document, pageIndex);
    }

    static void CheckPage(PdfDocument document, int pageIndex)
    {
        if (document.SecuritySettings.IsEncrypted)
            throw new NotSupportedException(
                "Geschützte PDF kann nicht bearbeitet werden.");
        var page = document.Pages[pageIndex];
        var media = page.MediaBox;
        // Any multiple of 360, including -360, passes as unrotated.
        if (page.Rotate % 360 != 0
            || Math.Abs(media.X1) > .001 || Math.Abs(media.Y1) > .001
            || page.Elements.ContainsKey("/UserUnit"))
            throw new NotSupportedException(
                "Spezielle Seitenkoordinaten werden noch nicht unterstützt.");
        // Only a CropBox stored on the page itself is compared with the MediaBox.
        if (page.Elements.ContainsKey("/CropBox"))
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

    /// <summary>
    /// Writes a new PDF with every mark drawn on its page as DocumentView.DrawMarkup shows it,
    /// form-field marks as AcroForm fields, and each rotation (zero-based page -> degrees) added
    /// to the page's /Rotate. Everything is checked in memory before the temp file is created;
    /// the source is only read.
    /// </summary>
    public static void SaveCopy(string source, string destination,
        IReadOnlyList<PdfMarkup> marks, IReadOnlyDictionary<int, int> rotations)
    {
        var output = Path.GetFullPath(destination);
        if (!string.Equals(Path.GetExtension(output), ".pdf", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Die Ausgabedatei muss auf .pdf enden.");
        // Case is ignored, as in PdfMergeService.Write.
        if (string.Equals(Path.GetFullPath(source), output, StringComparison.OrdinalIgnoreCase))
            throw new IOException("Eine Quelldatei darf nicht überschrieben werden.");
        if (File.Exists(output) || Directory.Exists(output))
            throw new IOException("Die Ausgabedatei existiert bereits. Bitte einen anderen Namen oder Ordner wählen.");
        var temporary = Path.Combine(Path.GetDirectoryName(output)!, ".lormevel-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            int count;
            var turns = new Dictionary<int, int>();
            using (var document = PdfReader.Open(source, PdfDocumentOpenMode.Modify))
            {
                PdfFormGuard.Check(document);
                count = document.PageCount;
                foreach (var index in marks.Select(m => m.Page).Distinct())
                {
                    if (index < 0 || index >= count)
                        throw new ArgumentOutOfRangeException(nameof(marks), $"Seite {index + 1} existiert nicht.");
                    CheckPage(document, index);
                }
                // AddFields validates every field mark before anything is drawn.
                PdfFormDesigner.AddFields(document, [.. marks.Where(m => PdfFormDesigner.IsField(m.Kind))]);
                // Grouping keeps the list order within a page, so later marks are drawn on top.
                foreach (var group in marks.Where(m => !PdfFormDesigner.IsField(m.Kind)).GroupBy(m => m.Page))
                {
                    var page = document.Pages[group.Key];
                    using var gfx = XGraphics.FromPdfPage(page, XGraphicsPdfPageOptions.Append);
                    foreach (var mark in group) Draw(gfx, mark, page.Width.Point, page.Height.Point);
                }
                // Marks sit on the unrotated page, so the turn carries them along. Normalised to
                // 0..359 as in PdfPageRotation.
                foreach (var (index, delta) in rotations)
                {
                    if (index < 0 || index >= count || delta % 90 != 0)
                        throw new ArgumentOutOfRangeException(nameof(rotations));
                    var page = document.Pages[index];
                    page.Rotate = turns[index] = ((page.Rotate + delta) % 360 + 360) % 360;
                }
                using var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None);
                document.Save(stream, false);
                stream.Flush(true);
            }
            using (var verification = PdfReader.Open(temporary, PdfDocumentOpenMode.Import))
                if (verification.PageCount != count || turns.Any(t => (verification.Pages[t.Key].Rotate % 360 + 360) % 360 != t.Value))
                    throw new InvalidDataException("Die bearbeitete PDF konnte nicht verifiziert werden.");
            File.Move(temporary, output);
        }
        finally { try { File.Delete(temporary); } catch { } }
    }

    /// <summary>
    /// Draws one mark in points with a top-left origin. The app's pixels are points × 4/3 × zoom,
    /// so its 16 px arrow head is 12 pt and its 1.6 px signature line 1.2 pt.
    /// </summary>
    static void Draw(XGraphics gfx, PdfMarkup m, double pageWidth, double pageHeight)
    {
        // A 0 pt pen would still draw the thinnest line, so no border means no pen.
        var border = Math.Max(0, m.StrokePoints);
        var pen = border > 0 ? new XPen(ToColor(m.StrokeArgb), border) : null;
        if (m.Kind == MarkupKind.Arrow)
        {
            if (pen is null) return;
            double ax = m.X1 * pageWidth, ay = m.Y1 * pageHeight, bx = m.X2 * pageWidth, by = m.Y2 * pageHeight;
            var angle = Math.Atan2(by - ay, bx - ax);
            var length = Math.Min(12, Math.Sqrt((bx - ax) * (bx - ax) + (by - ay) * (by - ay)) * .45);
            gfx.DrawLine(pen, ax, ay, bx, by);
            // Each wing is turned 0.5 rad to one side of the shaft, back from the tip.
            foreach (var turn in new[] { -.5, .5 })
                gfx.DrawLine(pen, bx, by, bx - length * Math.Cos(angle + turn), by - length * Math.Sin(angle + turn));
            return;
        }
        double x = Math.Min(m.X1, m.X2) * pageWidth, y = Math.Min(m.Y1, m.Y2) * pageHeight;
        double w = Math.Abs(m.X2 - m.X1) * pageWidth, h = Math.Abs(m.Y2 - m.Y1) * pageHeight;
        var brush = m.FillArgb >> 24 != 0 ? new XSolidBrush(ToColor(m.FillArgb)) : null;
        // WPF keeps a rectangle's border inside its box, so the path runs half the border inside.
        if (pen is not null || brush is not null)
            gfx.DrawRectangle(pen, brush, x + border / 2, y + border / 2, Math.Max(0, w - border), Math.Max(0, h - border));
        // Images are scaled uniformly and centred in the box, like a Stretch.Uniform image.
        void Image(byte[] png)
        {
            var image = XImage.FromStream(new MemoryStream(png));
            var fit = SignatureGeometry.Fit(x, y, w, h, (double)image.PixelWidth / image.PixelHeight);
            gfx.DrawImage(image, fit.X, fit.Y, fit.Width, fit.Height);
        }
        if (m.Kind == MarkupKind.Text)
        {
            var font = new XFont(m.FontFamily, m.FontSize,
                (m.Bold ? XFontStyleEx.Bold : 0) | (m.Italic ? XFontStyleEx.Italic : 0));
            var format = m.Alignment switch
            {
                MarkupAlignment.Center => XStringFormats.TopCenter,
                MarkupAlignment.Right => XStringFormats.TopRight,
                _ => XStringFormats.TopLeft
            };
            // The 2 pt inset and the clip match the TextBlock; it does not wrap, so only line
            // breaks start new lines.
            var box = new XRect(x + 2, y + 2, Math.Max(0, w - 4), Math.Max(0, h - 4));
            var lines = m.Text.Split(["\r\n", "\r", "\n"], StringSplitOptions.None);
            var ink = new XSolidBrush(ToColor(m.Ink));
            gfx.Save();
            gfx.IntersectClip(box);
            for (var i = 0; i < lines.Length; i++)
                gfx.DrawString(lines[i], font, ink,
                    new XRect(box.X, box.Y + i * font.GetHeight(), box.Width, font.GetHeight()), format);
            gfx.Restore();
        }
        else if (m.Kind == MarkupKind.Symbol)
            Image(m.SymbolImage ?? throw new InvalidDataException("Ungültiges Symbol."));
        else if (m.Kind == MarkupKind.Signature && SignaturePath.IsPng(m.Text))
            Image(SignaturePath.PngBytes(m.Text));
        else if (m.Kind == MarkupKind.Signature)
        {
            // Stroke points are fractions of the box fitted to the signature's aspect.
            var fit = SignatureGeometry.Fit(x, y, w, h, SignatureGeometry.Aspect(m.Text));
            var ink = new XPen(ToColor(m.Ink), 1.2) { LineCap = XLineCap.Round, LineJoin = XLineJoin.Round };
            foreach (var stroke in SignaturePath.Decode(m.Text))
                gfx.DrawLines(ink, [.. stroke.Select(p => new XPoint(fit.X + p.X * fit.Width, fit.Y + p.Y * fit.Height))]);
        }
    }
}
