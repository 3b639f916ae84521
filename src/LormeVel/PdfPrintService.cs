using System.IO;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace LormeVel;

/// <summary>
/// Prints pages as images rendered by the preview (Windows.Data.Pdf), as one job. Each page is
/// handed to the spooler as soon as it is rendered, so only one page image is held at a time.
/// </summary>
static class PdfPrintService
{
    internal static async Task PrintAsync(string source, PrintDialog settings, int first, int last, Action<int> progress)
    {
        using var session = new PdfPreviewSession();
        await session.OpenAsync(source);
        if (first < 1 || last < first || last > session.PageCount) throw new IOException("Die Seitenzahl der Quelle hat sich geändert. PDF erneut öffnen.");
        // The printer's resolution, 300 dpi when the ticket names none; RenderAsync caps the
        // longest side at 4000 px.
        double dpi = settings.PrintTicket.PageResolution?.X ?? 300;
        var size = new Size(settings.PrintableAreaWidth, settings.PrintableAreaHeight);
        settings.PrintQueue.CurrentJobSettings.Description = Path.GetFileName(source);
        var job = PrintQueue.CreateXpsDocumentWriter(settings.PrintQueue).CreateVisualsCollator(settings.PrintTicket, settings.PrintTicket);
        job.BeginBatchWrite();
        try
        {
            for (int n = first; n <= last; n++)
            {
                // Zoom 0 fits the whole page into the printable size; the DPI scale turns its DIPs
                // into printer pixels.
                var page = await session.RenderAsync(n - 1, 0, size.Width, size.Height, dpi / 96);
                var sheet = new Border { Width = size.Width, Height = size.Height, Child = new Image { Source = page.Image, Stretch = Stretch.Uniform } };
                sheet.Measure(size); sheet.Arrange(new Rect(size)); sheet.UpdateLayout();
                job.Write(sheet);
                progress(n);
            }
            job.EndBatchWrite();
        }
        catch { try { job.Cancel(); } catch { } throw; }
    }
}
