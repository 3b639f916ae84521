/*
 * Holds one loaded PDF for preview, opening it through the Windows PDF API and rendering pages
 * into frozen WPF bitmaps. The bitmaps are sized for a zoom level or to fit the available area.
 * OpenAsync first tries to open the path as a storage file. If that fails, it copies the file, up
 * to 128 MB, into an in-memory stream that the session keeps alive as long as the document.
 * GetPageSize and RenderAsync throw unless an open has succeeded, and Dispose resets the session
 * so the next OpenAsync loads from scratch.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Windows.Data.Pdf;
using Windows.Storage;
using Windows.Storage.Streams;
using Image = System.Windows.Controls.Image;

namespace LormeVel;

sealed class PdfPreviewSession : IDisposable
{
    private PdfDocument? _document;
    private InMemoryRandomAccessStream? _backingStream;

    public string? FilePath { get; private set; }
    /// <summary>
    /// checked turns a page count above int.MaxValue into an OverflowException; no document gives
    /// 0.
    /// </summary>
    public int PageCount => checked((int)(_document?.PageCount ?? 0));

    public async Task OpenAsync(string path)
    {
        // Reopening the same path, compared without case, keeps the current document.
        if (_document is not null && string.Equals(FilePath, path, StringComparison.OrdinalIgnoreCase)) return;
        // Clears the previous document and snapshot first, so a failed load leaves the session
        // empty.
        Dispose();
        StorageFile? file = null;
        // Only these exception types are swallowed; they leave file null and send control to the
        // local snapshot branch.
        try { file = await StorageFile.GetFileFromPathAsync(path); }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or COMException or ArgumentException) { }

        if (file is not null)
        {
            _document = await PdfDocument.LoadFromFileAsync(file);
        }
        else
        {
            // Do not reject a mutually readable network share merely because UNC
            // package activation is denied: snapshot exactly that PDF locally.
            const long LocalSnapshotLimit = 128L * 1024 * 1024;
            var source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, useAsync: true);
            try
            {
                // The length check rejects large files up front; the running count below enforces
                // the same limit if the file grows while being read.
                if (source.Length > LocalSnapshotLimit) throw new IOException("Netzwerk-Vorschau über 128 MB nicht verfügbar. Die Datei kann trotzdem zusammengeführt werden.");
                var backing = new InMemoryRandomAccessStream();
                try
                {
                    var writer = new DataWriter(backing);
                    try
                    {
                        var buffer = new byte[64 * 1024]; long copied = 0;
                        while (true)
                        {
                            var count = await source.ReadAsync(buffer);
                            if (count == 0) break;
                            copied += count;
                            if (copied > LocalSnapshotLimit) throw new IOException("Netzwerk-Vorschau über 128 MB nicht verfügbar.");
                            // A short final read is sliced so only the bytes actually read are
                            // written.
                            writer.WriteBytes(count == buffer.Length ? buffer : buffer[..count]);
                            await writer.StoreAsync();
                        }
                        await writer.FlushAsync();
                        // Detaching before disposing the writer keeps backing open for the PDF
                        // loader.
                        writer.DetachStream();
                    }
                    finally { writer.Dispose(); }
                    // Rewinds to the start, since writing left the position at the end.
                    backing.Seek(0);
                    _document = await PdfDocument.LoadFromStreamAsync(backing);
                    // The stream is kept for the document's lifetime; Dispose releases it.
                    _backingStream = backing;
                }
                catch { backing.Dispose(); throw; }
            }
            finally { source.Dispose(); }
        }
        FilePath = path;
        // A PDF without pages is cleared again and reported as invalid data.
        if (PageCount == 0) { Dispose(); throw new InvalidDataException("PDF enthält keine Seiten."); }
    }

    public System.Windows.Size GetPageSize(int index)
    {
        using var page = _document?.GetPage(checked((uint)index)) ?? throw new InvalidOperationException("Keine PDF geöffnet.");
        var size = page.Size;
        if (!double.IsFinite(size.Width) || !double.IsFinite(size.Height) || size.Width <= 0 || size.Height <= 0) throw new InvalidDataException("Ungültige Seitengröße.");
        return new(size.Width, size.Height);
    }

    public async Task<PreviewPage> RenderAsync(int index, double zoom, double availableWidth, double availableHeight, double dpiScale)
    {
        using var page = _document?.GetPage(checked((uint)index)) ?? throw new InvalidOperationException("Keine PDF geöffnet.");
        var size = page.Size;
        if (size.Width <= 0 || size.Height <= 0) throw new InvalidDataException("Ungültige Seitengröße.");
        // A negative zoom fits width only, zero fits the whole page, and a positive zoom is the
        // factor itself; a 600 by 800 page in a 900 by 600 area with zoom 0 gets min(1.5, 0.75) =
        // 0.75, so 450 by 600.
        var fit = zoom < 0 ? availableWidth / size.Width : Math.Min(availableWidth / size.Width, availableHeight / size.Height);
        var factor = zoom <= 0 ? fit : zoom; var width = Math.Max(1, size.Width * factor); var height = Math.Max(1, size.Height * factor);
        // quality caps the bitmap's longer side at 4000 pixels: that 450 by 600 page at dpiScale 2
        // renders at 900 by 1200, while at factor 10 the 6000 side drops quality to about 0.667.
        var quality = Math.Min(dpiScale, 4000 / Math.Max(width, height));
        using var output = new InMemoryRandomAccessStream();
        await page.RenderToStreamAsync(output, new()
        {
            DestinationWidth = (uint)Math.Max(1, Math.Round(width * quality)),
            DestinationHeight = (uint)Math.Max(1, Math.Round(height * quality))
        });
        var length = checked((uint)output.Size);
        // Empty output or more than 96 MB of encoded image is rejected before copying.
        if (length == 0 || length > 96u * 1024 * 1024) throw new IOException("Vorschau konnte nicht gerendert werden.");
        output.Seek(0);
        using var reader = new DataReader(output);
        if (await reader.LoadAsync(length) != length) throw new EndOfStreamException("Unvollständige Vorschau.");
        var bytes = new byte[checked((int)length)];
        // Detaching keeps disposing the reader from closing output, which has its own using.
        reader.ReadBytes(bytes); reader.DetachStream();
        using var source = new MemoryStream(bytes, writable: false);
        var bitmap = new System.Windows.Media.Imaging.BitmapImage();
        bitmap.BeginInit();
        // OnLoad decodes the whole image during EndInit, so the memory stream can be disposed on
        // return; Freeze lets the bitmap be used from other threads.
        bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
        bitmap.StreamSource = source; bitmap.EndInit(); bitmap.Freeze();
        // Width and height exclude quality scaling, and fit is returned even when an explicit zoom
        // was used.
        return new(bitmap, width, height, fit);
    }

    public void Dispose()
    {
        // The document is only dereferenced; the snapshot stream is disposed.
        _document = null; FilePath = null;
        _backingStream?.Dispose(); _backingStream = null;
    }
}
