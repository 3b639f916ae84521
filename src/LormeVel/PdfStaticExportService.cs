using System.IO;
using System.Globalization;
using System.Windows.Media.Imaging;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace LormeVel;

/// <summary>
/// Static copy of a form PDF: the chosen pages as rendered by the preview (Windows.Data.Pdf),
/// written as image-only pages of the original size. Names and write rules follow
/// PdfExportService.
/// </summary>
static class PdfStaticExportService
{
    internal static async Task<string[]> ExportAsync(string source, string destination, int[] pages, int pageCount, bool separate, Action<int> progress)
    {
        using var session = new PdfPreviewSession();
        await session.OpenAsync(source);
        // The count is compared before anything is written, so file names follow the count the
        // user saw.
        if (session.PageCount != pageCount || pageCount < 1) throw new IOException("Die Seitenzahl der Quelle hat sich geändert. PDF erneut öffnen.");
        string output = Path.GetFullPath(destination), folder = Path.GetDirectoryName(output)!, stem = Path.GetFileNameWithoutExtension(output);
        if (!string.Equals(Path.GetExtension(output), ".pdf", StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("Die Ausgabedatei muss auf .pdf enden.");
        // Separate files are numbered by page with at least two digits, as in ExportAll.
        int digits = Math.Max(2, pageCount.ToString(CultureInfo.InvariantCulture).Length);
        string[] paths = separate ? [.. pages.Select(n => Path.Combine(folder, stem + n.ToString("D" + digits, CultureInfo.InvariantCulture) + ".pdf"))] : [output];
        if (paths.Contains(Path.GetFullPath(source), StringComparer.OrdinalIgnoreCase)) throw new IOException("Eine Quelldatei darf nicht überschrieben werden.");
        // Every target name is checked up front, so a clash aborts with nothing written.
        foreach (string path in paths) if (File.Exists(path) || Directory.Exists(path)) throw new IOException("Datei existiert bereits: " + path);
        var rendered = new List<(byte[] Png, double Width, double Height)>();
        foreach (int n in pages)
        {
            // GetPageSize is in DIPs (96 per inch); RenderAsync's zoom is relative to it, so
            // 200/96 gives 200 dpi, capped at 4000 px on the longest side.
            var size = session.GetPageSize(n - 1);
            var page = await session.RenderAsync(n - 1, 200 / 96.0, 0, 0, 1);
            var encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(page.Image));
            using var png = new MemoryStream(); encoder.Save(png);
            rendered.Add((png.ToArray(), size.Width * .75, size.Height * .75));
            progress(n);
        }
        return await Task.Run(() => Write(rendered, paths, separate));
    }

    static string[] Write(List<(byte[] Png, double Width, double Height)> pages, string[] paths, bool separate)
    {
        var temporary = new List<string>(); int committed = 0;
        try
        {
            for (int i = 0; i < paths.Length; i++)
            {
                var part = separate ? [pages[i]] : pages;
                string file = Path.Combine(Path.GetDirectoryName(paths[i])!, ".lormevel-" + Guid.NewGuid().ToString("N") + ".tmp");
                using (var document = new PdfDocument())
                {
                    document.Info.Creator = "lormeVel 0.11.4";
                    foreach (var (png, width, height) in part)
                    {
                        var page = document.AddPage(); page.Width = XUnit.FromPoint(width); page.Height = XUnit.FromPoint(height);
                        using var graphics = XGraphics.FromPdfPage(page);
                        using var image = XImage.FromStream(new MemoryStream(png, false));
                        graphics.DrawImage(image, 0, 0, width, height);
                    }
                    using var stream = new FileStream(file, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None);
                    // Added only after CreateNew succeeds, so cleanup never deletes a file this
                    // call did not create.
                    temporary.Add(file);
                    document.Save(stream, false); stream.Flush(true);
                }
                using (var verification = PdfReader.Open(file, PdfDocumentOpenMode.Import))
                    if (verification.PageCount != part.Count) throw new InvalidDataException("Die Seitenzahl der Ausgabedatei stimmt nicht.");
            }
            // Files are moved only after every one has been written and verified; File.Move
            // without overwrite throws if a target appeared in the meantime.
            for (; committed < paths.Length; committed++) File.Move(temporary[committed], paths[committed]);
            return paths;
        }
        catch (Exception ex) when (committed > 0) { throw new IOException($"{committed} von {paths.Length} Dateien gespeichert. Weitere Ausgabe abgebrochen: {ex.Message}", ex); }
        finally { foreach (string file in temporary.Skip(committed)) try { File.Delete(file); } catch { } }
    }
}
