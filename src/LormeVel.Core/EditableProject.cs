/*
 * Packs a source PDF and a JSON manifest into a .aipdf zip archive and unpacks it again. The
 * manifest holds markups, page rotations, an optional undo/redo timeline and form values. Save
 * hashes the PDF, builds and validates the manifest, and writes both entries to a temporary file
 * beside the destination. It then checks the manifest against the PDF before moving the file into
 * place. Load checks the archive shape and sizes, validates the manifest and extracts the PDF to a
 * new file. It then verifies the SHA-256 and page and form references, and deletes the extracted
 * file on any failure. Both validators walk every state that States yields.
 */
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LormeVel.Core;

/// <summary>
/// Per Validate, Version 1 carries no rotations, version 2 adds rotations, and only version 3 may
/// carry History or FormValues.
/// </summary>
public sealed record ProjectManifest(int Version, string OriginalName, string SourceSha256, PdfMarkup[] Marks, Dictionary<int, int>? Rotations = null, ProjectTimeline? History = null, string[]? FormValues = null);
public static class EditableProject
{
    /// <summary>
    /// Limits are 512 MiB for the PDF and 128 MiB for edits.json. The manifest limit is enforced by
    /// ManifestWriteStream when saving and by the entry length when loading.
    /// </summary>
    const long MaxPdfBytes = 512L * 1024 * 1024;
    const long MaxManifestBytes = 128L * 1024 * 1024;
    /// <summary>
    /// Hashes from the stream's current position to its end and yields 64 uppercase hex characters,
    /// which is why Save rewinds the input afterwards.
    /// </summary>
    static string Hash(Stream stream) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream));
    public static void Save(string source, string destination, string originalName, IReadOnlyList<PdfMarkup> marks, IReadOnlyDictionary<int, int>? rotations = null, ProjectTimeline? history = null, string[]? formValues = null, bool overwrite = false)
    {
        var full = Path.GetFullPath(destination);
        // One message covers several cases: a name without the .aipdf suffix, a destination equal
        // to the source path (case-insensitive), an existing file without overwrite, or an
        // existing directory.
        if (!full.EndsWith(".aipdf", StringComparison.OrdinalIgnoreCase)
            || string.Equals(Path.GetFullPath(source), full, StringComparison.OrdinalIgnoreCase)
            || !overwrite && File.Exists(full) || Directory.Exists(full))
            throw new IOException("Zieldatei existiert bereits. Bitte einen neuen Projektnamen wählen.");
        var dir = Path.GetDirectoryName(full)!;
        // The temp file lives in the destination's directory, so the final move stays on one
        // volume. The finally block removes it if anything fails; after a successful move the path
        // is gone and the delete does nothing.
        var temp = Path.Combine(dir, ".lormevel-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            ProjectManifest manifest;
            using (var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                if (input.Length > MaxPdfBytes) throw new IOException("Projekt-PDF ist größer als 512 MB.");
                var hash = Hash(input); input.Position = 0;
                // Version is 3 when history or form values are given, else 2 when rotations has
                // entries, else 1. For example, rotations {0: 90} without history gives 2, while
                // an empty rotations dictionary gives 1 and still passes Validate.
                manifest = new ProjectManifest(history is not null || formValues is not null ? 3 : rotations is { Count: > 0 } ? 2 : 1, Path.GetFileName(originalName), hash,
                    [.. marks.Select(m => m with { SymbolImage = null })],
                    rotations?.ToDictionary(k => k.Key, v => v.Value), history, formValues);
                Validate(manifest);
                using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
                {
                    // leaveOpen keeps the file stream alive after the archive's disposal writes
                    // the central directory, so the flush to disk below covers the complete zip.
                    using (var archive = new ZipArchive(output, ZipArchiveMode.Create, true))
                    {
                        // The PDF is stored uncompressed, read from position 0 after hashing.
                        using (var e = archive.CreateEntry("source.pdf", CompressionLevel.NoCompression).Open()) input.CopyTo(e);
                        using var entry = archive.CreateEntry("edits.json", CompressionLevel.Optimal).Open();
                        // If the JSON exceeds 128 MiB, the wrapper throws IOException
                        // mid-serialisation; only the temp file is affected and the finally block
                        // deletes it.
                        using var limited = new ManifestWriteStream(entry);
                        JsonSerializer.Serialize(limited, manifest);
                    }
                    output.Flush(flushToDisk: true);
                }
            }
            // Page and form checks run against the source before the move, so a mismatch leaves
            // the destination untouched.
            ValidateSource(manifest, source);
            File.Move(temp, full, overwrite);
        }
        finally { try { File.Delete(temp); } catch { } }
    }
    public static ProjectManifest Load(string project, string destinationPdf)
    {
        using var a = ZipFile.OpenRead(project);
        // A project holds exactly these two entries, no more.
        if (a.Entries.Count != 2) throw new InvalidDataException("Ungültiges Projektformat.");
        var pdf = a.GetEntry("source.pdf") ?? throw new InvalidDataException("Projekt-PDF fehlt.");
        var info = a.GetEntry("edits.json") ?? throw new InvalidDataException("Projektinformationen fehlen.");
        // These are the sizes declared in the zip headers; the copy loop below separately counts
        // the bytes actually decompressed.
        if (pdf.Length > MaxPdfBytes || info.Length > MaxManifestBytes) throw new InvalidDataException("Projekt ist zu groß.");
        ProjectManifest m;
        using (var stream = info.Open()) m = JsonSerializer.Deserialize<ProjectManifest>(stream) ?? throw new InvalidDataException("Projektinformationen fehlen.");
        Validate(m);
        var wrote = false;
        try
        {
            // CreateNew fails if destinationPdf already exists. wrote is set only after this call
            // created the file, so the catch never deletes a file it did not make.
            using (var s = pdf.Open()) using (var d = new FileStream(destinationPdf, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                wrote = true;
                var buffer = new byte[65536]; long total = 0; int n;
                // The copy stops once more than 512 MiB have been read, whatever length the entry
                // declared.
                while ((n = s.Read(buffer)) > 0) { total += n; if (total > MaxPdfBytes) throw new InvalidDataException("Projekt ist zu groß."); d.Write(buffer, 0, n); }
            }
            // The extracted bytes must hash to the manifest's SourceSha256, compared
            // case-insensitively.
            using (var hashSource = File.OpenRead(destinationPdf))
                if (!string.Equals(Hash(hashSource), m.SourceSha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Projekt-PDF ist beschädigt.");
            ValidateSource(m, destinationPdf);
            return m;
        }
        catch { if (wrote) try { File.Delete(destinationPdf); } catch { } throw; }
    }
    /// <summary>
    /// Yields the manifest's top-level marks, rotations and form values as the current state first,
    /// treating missing rotations as empty. It then yields every undo state followed by every redo
    /// state.
    /// </summary>
    static IEnumerable<ProjectEditState> States(ProjectManifest m)
    {
        yield return new ProjectEditState(m.Marks, m.Rotations ?? new Dictionary<int, int>(), m.FormValues);
        if (m.History is not null) { foreach (var s in m.History.Undo) yield return s; foreach (var s in m.History.Redo) yield return s; }
    }
    static void Validate(ProjectManifest m)
    {
        // Version must be 1 to 3, the original name non-blank and at most 255 characters, and the
        // hash exactly 64 characters long.
        if (m.Version is not 1 and not 2 and not 3 || string.IsNullOrWhiteSpace(m.OriginalName) || m.OriginalName.Length > 255 || m.SourceSha256?.Length != 64) throw new InvalidDataException("Ungültiges Projekt.");
        if (m.Version == 1 && m.Rotations?.Count > 0 || m.Version < 3 && (m.History is not null || m.FormValues is not null)) throw new InvalidDataException("Ungültige Projektversion.");
        // Both timeline lists must be non-null before States enumerates them.
        if (m.History is not null && (m.History.Undo is null || m.History.Redo is null)) throw new InvalidDataException("Ungültiger Verlauf.");
        foreach (var s in States(m))
        {
            // Each state allows at most 20000 marks. Rotation keys must be non-negative and values
            // only 90, 180 or 270, so an unrotated page has no entry.
            if (s is null || s.Marks is null || s.Marks.Length > 20000 || s.Rotations is null || s.Rotations.Any(r => r.Key < 0 || r.Value is not (90 or 180 or 270))) throw new InvalidDataException("Ungültiger Bearbeitungszustand.");
            // A state with form values must have no marks and no rotations, and each value must be
            // non-null and at most 4000 characters.
            if (s.FormValues is not null && (s.Marks.Length != 0 || s.Rotations.Count != 0 || s.FormValues.Any(v => v is null || v.Length > 4000))) throw new InvalidDataException("Ungültige Formularhistorie.");
            foreach (var x in s.Marks) ValidateMarkup(x);
        }
    }
    static void ValidateSource(ProjectManifest m, string source)
    {
        // Page indexes are zero-based, so every mark page and rotation key must be below
        // PageCount.
        using (var doc = PdfSharp.Pdf.IO.PdfReader.Open(source, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import))
            if (States(m).Any(s => s.Marks.Any(mark => mark.Page >= doc.PageCount) || s.Rotations.Keys.Any(k => k >= doc.PageCount))) throw new InvalidDataException("Objekt verweist auf eine nicht vorhandene Seite.");
        // The form is opened only when some state carries form values, and it must have visible
        // widgets.
        if (States(m).Any(s => s.FormValues is not null))
        {
            using var session = new PdfFormSession(source);
            if (session.Widgets.Count == 0) throw new InvalidDataException("Keine sichtbaren Formularfelder.");
            var fields = session.Fields;
            foreach (var value in States(m)) if (value.FormValues is { } values)
            {
                // Values match fields by position, so the counts must be equal.
                if (values.Length != fields.Count) throw new InvalidDataException("Formularstruktur stimmt nicht überein.");
                for (var i = 0; i < values.Length; i++)
                {
                    var field = fields[i]; var text = values[i];
                    // A value equal to the field's current value always passes. Otherwise a choice
                    // field must receive one of its options, and a text field must fit MaxLength
                    // and contain no line breaks unless Multiline. For example, "a\nb" in a
                    // single-line field is rejected.
                    if (text != field.Value && (field.Options is not null ? !field.Options.Contains(text) : text.Length > field.MaxLength || !field.Multiline && (text.Contains('\n') || text.Contains('\r')))) throw new InvalidDataException("Ungültiger Formularwert.");
                }
            }
        }
    }
    /// <summary>
    /// Coordinates are normalised to 0..1, font size must be 4 to 144, and stroke width 0 to 20.
    /// Text may hold 4000 characters, or SignaturePath.MaxDataLength for signatures, and is then
    /// checked by SignaturePath and PdfFormDesigner.
    /// </summary>
    public static void ValidateMarkup(PdfMarkup x)
    {
        if (x is null || x.Page < 0 || !Enum.IsDefined(x.Kind) || !Enum.IsDefined(x.Alignment)
            || new[] { x.X1, x.Y1, x.X2, x.Y2 }.Any(v => !double.IsFinite(v) || v < 0 || v > 1)
            || x.Text is null || x.Text.Length > (x.Kind == MarkupKind.Signature ? SignaturePath.MaxDataLength : 4000)
            || x.FontFamily is null || x.FontFamily.Length > 128 || !double.IsFinite(x.FontSize) || x.FontSize is < 4 or > 144
            || !double.IsFinite(x.StrokePoints) || x.StrokePoints is < 0 or > 20 || x.SymbolImage is not null) throw new InvalidDataException("Ungültiges Objekt im Projekt.");
        if (x.Kind == MarkupKind.Signature) SignaturePath.Validate(x.Text);
        PdfFormDesigner.Validate(x);
    }
    /// <summary>
    /// A write-only pass-through that counts bytes and reports that count as both Length and
    /// Position.
    /// </summary>
    sealed class ManifestWriteStream(Stream destination) : Stream
    {
        long _written;
        public override bool CanRead => false; public override bool CanSeek => false; public override bool CanWrite => true;
        public override long Length => _written; public override long Position { get => _written; set => throw new NotSupportedException(); }
        public override void Flush() => destination.Flush();
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => Write(buffer.AsSpan(offset, count));
        public override void Write(ReadOnlySpan<byte> buffer)
        {
            // Comparing against the remaining allowance avoids overflow, and an oversized buffer
            // is rejected before any of it is written.
            if (buffer.Length > MaxManifestBytes - _written)
                throw new IOException("Projektverlauf überschreitet 128 MiB. Das Projekt wurde nicht gespeichert; der Verlauf bleibt geöffnet.");
            destination.Write(buffer); _written += buffer.Length;
        }
    }
}
