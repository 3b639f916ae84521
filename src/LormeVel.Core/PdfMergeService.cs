/*
 * Builds new PDF files from existing ones in two ways: merging every page of two or more sources
 * (or chosen pages of a single source), and saving a copy of one PDF with one page turned by a
 * quarter turn. Both paths check the destination first and write to a dot-prefixed temporary file
 * in the target folder. They then reopen that file to verify the page count (and, for rotation,
 * the page's angle) and only then move it to the final name. Merge inputs stay open while pages
 * are copied and are disposed in the finally block.
 */
namespace LormeVel.Core;

public sealed class PdfMergeService : IPdfMergeService
{
    public MergeResult Merge(IReadOnlyList<string> sources, string destination,
        IProgress<MergeProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        // Merge always passes null selected pages, so it needs at least two sources and copies all
        // of their pages.
        return Write(sources, destination, null, progress, cancellationToken);
    }

    /// <summary>
    /// With selectedPages null, every page of each source is appended in order; otherwise exactly
    /// one source is allowed and its listed one-based pages are copied in list order, duplicates
    /// included.
    /// </summary>
    internal static MergeResult Write(IReadOnlyList<string> sources, string destination,
        IReadOnlyList<int>? selectedPages, IProgress<MergeProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(sources);
        if (selectedPages is null && sources.Count < 2)
            throw new ArgumentException("Mindestens zwei PDFs auswählen.");
        if (selectedPages is not null && (sources.Count != 1 || selectedPages.Count == 0))
            throw new ArgumentException("Keine Seiten ausgewählt.");
        var resolved = sources.Select(Path.GetFullPath).ToArray();
        var output = Path.GetFullPath(destination);
        if (!string.Equals(Path.GetExtension(output), ".pdf", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Die Ausgabedatei muss auf .pdf enden.");
        // Both sides went through GetFullPath and are compared ignoring case, so a destination
        // that differs from a source only by case or relative form is still rejected.
        if (resolved.Contains(output, StringComparer.OrdinalIgnoreCase))
            throw new IOException("Eine Quelldatei darf nicht überschrieben werden.");
        if (File.Exists(output) || Directory.Exists(output))
            throw new IOException("Die Ausgabedatei existiert bereits. Bitte einen anderen Namen oder Ordner wählen.");
        var folder = Path.GetDirectoryName(output)!;
        if (!Directory.Exists(folder)) throw new DirectoryNotFoundException(folder);
        // The temporary file sits in the destination folder so the final File.Move stays on one
        // volume; the GUID keeps concurrent runs apart.
        var temporary = Path.Combine(folder, ".lormevel-" + Guid.NewGuid().ToString("N") + ".tmp");
        var inputs = new List<PdfSharp.Pdf.PdfDocument>();
        var temporaryCreated = false;
        try
        {
            int count;
            using (var merged = new PdfSharp.Pdf.PdfDocument())
            {
                merged.Info.Creator = "lormeVel 0.11.4";
                for (var i = 0; i < resolved.Length; i++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var source = resolved[i];
                    try
                    {
                        // The document joins inputs before any check, so the finally block
                        // disposes it even when the page-count or form check throws.
                        var input = PdfSharp.Pdf.IO.PdfReader.Open(source, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import);
                        inputs.Add(input);
                        if (input.PageCount == 0) throw new InvalidDataException("PDF enthält keine Seiten.");
                        PdfFormGuard.Check(input);
                        if (selectedPages is not null)
                        {
                            foreach (var page in selectedPages)
                            {
                                cancellationToken.ThrowIfCancellationRequested();
                                if (page < 1 || page > input.PageCount)
                                    throw new ArgumentOutOfRangeException(nameof(selectedPages), $"Seite {page} existiert nicht.");
                                // Page numbers are one-based: page 1 maps to Pages[0].
                                merged.AddPage(input.Pages[page - 1]);
                            }
                        }
                        else
                        {
                            foreach (PdfSharp.Pdf.PdfPage page in input.Pages)
                            {
                                cancellationToken.ThrowIfCancellationRequested();
                                merged.AddPage(page);
                            }
                        }
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        // Any failure other than cancellation, including an out-of-range page, is
                        // rethrown as InvalidDataException prefixed with the file name, so
                        // cancellation stays distinguishable.
                        throw new InvalidDataException(Path.GetFileName(source) + ": " + ex.Message, ex);
                    }
                    // Reported once per source after its pages are added, e.g. 2 of 3 with the
                    // second file's name.
                    progress?.Report(new MergeProgress(i + 1, resolved.Length, Path.GetFileName(source)));
                }
                // Captured before saving so the re-read file can be compared against it.
                count = merged.PageCount;
                cancellationToken.ThrowIfCancellationRequested();
                // CreateNew fails if the name already exists; the flag is set only after creation,
                // so a failed open never deletes a file this call did not make.
                using var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None);
                temporaryCreated = true;
                merged.Save(stream, false);
                // Flush(true) pushes the data to disk before verification and the move.
                stream.Flush(true);
            }
            // Reopening the saved file confirms that it parses and holds the expected number of
            // pages.
            using (var verification = PdfSharp.Pdf.IO.PdfReader.Open(temporary, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import))
                if (verification.PageCount != count) throw new InvalidDataException("Die Seitenzahl der Ausgabedatei stimmt nicht.");
            cancellationToken.ThrowIfCancellationRequested();
            // File.Move without overwrite throws if the destination appeared since the earlier
            // check; the temporary file is then deleted in finally.
            File.Move(temporary, output);
            // After the move the temporary name no longer exists, so cleanup is skipped.
            temporaryCreated = false;
            return new MergeResult(output, count);
        }
        finally
        {
            foreach (var input in inputs) input.Dispose();
            // Deletion errors are swallowed so they cannot hide the exception that caused the
            // cleanup.
            if (temporaryCreated) try { File.Delete(temporary); } catch { }
        }
    }
}

public static class PdfPageRotation
{
    /// <summary>
    /// Writes a copy of source to destination with one zero-based page turned by 90 or -90 degrees,
    /// using the same temporary-file, verify and move sequence as the merge.
    /// </summary>
    public static void SaveCopy(string source, string destination, int pageIndex, int delta)
    {
        if (delta is not -90 and not 90) throw new ArgumentOutOfRangeException(nameof(delta));
        var output = Path.GetFullPath(destination);
        if (File.Exists(output) || Directory.Exists(output)) throw new IOException("Zieldatei existiert bereits.");
        var temporary = Path.Combine(Path.GetDirectoryName(output)!, ".lormevel-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            int count;
            int rotate;
            using (var document = PdfSharp.Pdf.IO.PdfReader.Open(source, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Modify))
            {
                PdfFormGuard.Check(document);
                count = document.PageCount;
                if (pageIndex < 0 || pageIndex >= count) throw new ArgumentOutOfRangeException(nameof(pageIndex));
                var page = document.Pages[pageIndex];
                // The new angle is normalized into 0..359: Rotate 0 with delta -90 gives -90, then
                // 270; Rotate 270 with delta 90 gives 0.
                rotate = (page.Rotate + delta) % 360;
                rotate = rotate < 0 ? rotate + 360 : rotate;
                page.Rotate = rotate;
                using var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None);
                document.Save(stream, false);
                stream.Flush(true);
            }
            using (var verification = PdfSharp.Pdf.IO.PdfReader.Open(temporary, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import))
            {
                // The stored Rotate is normalized the same way before comparing, so -90 read back
                // counts as 270.
                if (verification.PageCount != count || (verification.Pages[pageIndex].Rotate % 360 + 360) % 360 != rotate)
                    throw new InvalidDataException("Drehung konnte nicht verifiziert werden.");
            }
            // The finally block below always attempts deletion; after a successful move nothing
            // remains under the temporary name.
            File.Move(temporary, output);
        }
        finally { try { File.Delete(temporary); } catch { } }
    }
}
