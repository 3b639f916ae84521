using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace LormeVel.Core;

public sealed class PdfFormSession : IDisposable
{
    private readonly List<Widget> _widgets = [];
    private readonly PdfDocument _doc;
    private readonly List<Binding> _bindings = [];
    public IReadOnlyList<Widget> Widgets => _widgets;
    public IReadOnlyList<Field> Fields => [.. _bindings.Select(b => b.Info)];
    public int Unsupported { get; private set; }

    public PdfFormSession(string source)
    {
        _doc = PdfReader.Open(source, PdfDocumentOpenMode.Modify);
        try
        {
            var catalog = _doc.Internals!.Catalog.Elements;
            if (_doc.SecuritySettings.IsEncrypted || catalog.ContainsKey("/Perms"))
                throw new NotSupportedException("Geschützte oder zertifizierte PDFs werden nicht geändert.");
            var form = catalog.GetDictionary("/AcroForm") ?? throw new NotSupportedException("Keine interaktiven Formularfelder vorhanden.");
            if (form.Elements.ContainsKey("/XFA") || form.Elements.ContainsKey("/CO") || form.Elements.GetInteger("/SigFlags") != 0)
                throw new NotSupportedException("XFA-, Berechnungs- und Signaturformulare werden noch nicht bearbeitet.");
            var fields = form.Elements.GetArray("/Fields") ?? throw new NotSupportedException("Keine Formularfelder vorhanden.");

            // Ganzen Feldbaum einmal validieren — ohne Annotation-Arrays zu mutieren
            var visited = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance);
            void Scan(PdfDictionary f, int depth)
            {
                // The depth limit and the reference-identity visited set turn cycles and shared
                // nodes into errors instead of endless recursion.
                if (depth > 32 || !visited.Add(f)) throw new InvalidDataException("Ungültiger Formularbaum.");
                if (f.Elements.GetName("/FT") == "/Sig") throw new NotSupportedException("PDF enthält digitale Signaturfelder.");
                if (f.Elements.GetArray("/Kids") is { } kids)
                    for (int i = 0; i < kids.Elements.Count; i++) Scan(kids.Elements.GetDictionary(i) ?? throw new InvalidDataException("Ungültiger Formularbaum."), depth + 1);
            }
            for (int i = 0; i < fields.Elements.Count; i++)
                Scan(fields.Elements.GetDictionary(i) ?? throw new InvalidDataException("Ungültiges Formularfeld."), 0);

            // Zielseiten-Index je Widget-Annotation (über die /Annots-Arrays der Seiten) — ohne Seiten zu klonen
            var pageByWidget = new Dictionary<PdfDictionary, int>(ReferenceEqualityComparer.Instance);
            for (int p = 0; p < _doc.PageCount; p++)
                if (_doc.Pages[p].Elements.GetArray("/Annots") is { } annots)
                    for (int i = 0; i < annots.Elements.Count; i++)
                        if (annots.Elements.GetDictionary(i) is { } w && w.Elements.GetName("/Subtype") == "/Widget")
                            pageByWidget.TryAdd(w, p);

            void Bind(List<PdfDictionary> widgets, string[]? names, bool radio)
            {
                for (int i = 0; i < widgets.Count; i++)
                {
                    PdfDictionary ann = widgets[i];
                    // A widget that no page's /Annots references gets no position, but its field
                    // is still bound.
                    if (!pageByWidget.TryGetValue(ann, out int page)) continue;
                    PdfPage target = _doc.Pages[page];
                    PdfRectangle media = target.MediaBox;
                    // Nur unverschobene Seitenkoordinaten bearbeiten: gedrehte Seiten oder verschobene
                    // Mediaboxen würden das Feld nicht mehr am erkannten Ort zeigen.
                    if (target.Rotate % 360 != 0 || target.Elements.ContainsKey("/UserUnit") || Math.Abs(media.X1) > .001 || Math.Abs(media.Y1) > .001) continue;
                    if (target.Elements.ContainsKey("/CropBox"))
                    {
                        PdfRectangle c = target.CropBox;
                        if (Math.Abs(c.X1 - media.X1) > .001 || Math.Abs(c.Y1 - media.Y1) > .001 || Math.Abs(c.X2 - media.X2) > .001 || Math.Abs(c.Y2 - media.Y2) > .001) continue;
                    }
                    // Bits 1, 2 and 6 of /F are the PDF Invisible, Hidden and NoView annotation
                    // flags; such widgets are not listed.
                    if (!ann.Elements.ContainsKey("/Rect") || (ann.Elements.GetInteger("/F") & 35) != 0) continue;
                    PdfRectangle r = ann.Elements.GetRectangle("/Rect");
                    double mediaWidth = media.X2 - media.X1, mediaHeight = media.Y2 - media.Y1;
                    if (mediaWidth <= 0 || mediaHeight <= 0) continue;
                    // Positions become fractions of the media box with a top-left origin. A
                    // 612×792 page with Rect [72 700 272 720] gives x≈0.118, y=1−720/792≈0.091,
                    // width≈0.327 and height≈0.025.
                    double x = Math.Min(r.X1, r.X2) / mediaWidth, y = 1d - Math.Max(r.Y1, r.Y2) / mediaHeight;
                    double rw = Math.Abs(r.X2 - r.X1) / mediaWidth, rh = Math.Abs(r.Y2 - r.Y1) / mediaHeight;
                    if (new[] { x, y, rw, rh }.Any(v => !double.IsFinite(v)) || x < 0 || y < 0 || rw <= 0 || rh <= 0 || x + rw > 1.00001 || y + rh > 1.00001) continue;
                    if (names != null && ann.Elements.ContainsKey("/SelvaBexLabel"))
                        rw = Math.Min(rw, rh * mediaHeight / mediaWidth);
                    // FieldIndex is _bindings.Count because Bind runs before the binding is added.
                    // It therefore equals the index the new Field gets in Fields.
                    _widgets.Add(new Widget(_bindings.Count, page, x, y, rw, rh, names?[i], radio));
                }
            }

            for (int i = 0; i < fields.Elements.Count; i++)
            {
                var f = fields.Elements.GetDictionary(i)!;
                string name = f.Elements.GetString("/T");
                int flags = f.Elements.GetInteger("/Ff");
                bool split = f.Elements.GetArray("/Kids") is { Elements.Count: > 0 };
                // Bit 1 of /Ff is ReadOnly. Fields with actions or a /Parent are not edited.
                if (f.Elements.ContainsKey("/Parent") || string.IsNullOrWhiteSpace(name) || (flags & 1) != 0 || f.Elements.ContainsKey("/AA") || f.Elements.ContainsKey("/A")) { Unsupported++; continue; }
                // This excludes the text-field flags Password, FileSelect, Comb and RichText.
                if (f.Elements.GetName("/FT") == "/Tx" && (flags & (0x2000 | 0x00100000 | 0x01000000 | 0x02000000)) == 0)
                {
                    var widgets = new List<PdfDictionary>();
                    if (split)
                    {
                        var kids = f.Elements.GetArray("/Kids")!;
                        for (int k = 0; k < kids.Elements.Count; k++)
                        {
                            PdfDictionary? w = kids.Elements.GetDictionary(k);
                            if (w is not null && w.Elements.GetName("/Subtype") == "/Widget") widgets.Add(w);
                        }
                        // Every kid must be a widget; a kid that is a child field rejects the
                        // whole field.
                        if (widgets.Count != kids.Elements.Count) { Unsupported++; continue; }
                    }
                    else widgets.Add(f);
                    if (widgets.Any(w => w.Elements.GetName("/Subtype") != "/Widget" || !w.Elements.ContainsKey("/Rect") ||
                        w.Elements.ContainsKey("/AA") || w.Elements.ContainsKey("/A") ||
                        (!ReferenceEquals(w, f) && (w.Elements.ContainsKey("/T") || w.Elements.ContainsKey("/FT"))) ||
                        (w.Elements.GetInteger("/Ff") & 1) != 0 || w.Elements.GetDictionary("/MK")?.Elements.GetInteger("/R") is > 0))
                    { Unsupported++; continue; }
                    // A /MaxLen of 0 or less gives 4000, 50 gives 50 and 9000 gives 4000.
                    int ml = f.Elements.GetInteger("/MaxLen"), capacity = ml <= 0 ? 4000 : Math.Min(ml, 4000);
                    bool multiline = (flags & 0x1000) != 0;
                    var info = new Field(name, f.Elements.GetString("/V"), null, capacity, multiline);
                    Bind(widgets, null, false);
                    _bindings.Add(new Binding(info, v =>
                    {
                        // Built-in /V ist UTF-16, Annotationstext aber WinAnsi. Unübersetzbare
                        // Zeichen brechen das atomare Speichern ab statt falsch ausgegeben zu werden.
                        foreach (PdfDictionary w in widgets) WriteTextAppearance(_doc, form, f, w, v, multiline);
                        f.Elements.SetString("/V", v);
                    }));
                    continue;
                }
                // Edit (bit 19) and MultiSelect (bit 22) choice fields are skipped, as are choice
                // fields split into kids.
                if (f.Elements.GetName("/FT") == "/Ch" && (flags & 0x240000) == 0 && !split && f.Elements.GetName("/Subtype") == "/Widget")
                {
                    var opt = f.Elements.GetArray("/Opt");
                    if (opt is null || opt.Elements.Count is < 1 or > 100) { Unsupported++; continue; }
                    var valuesList = new List<string>();
                    // Only plain string options count. [export, display] pairs leave the count
                    // short and fail the check below.
                    for (int j = 0; j < opt.Elements.Count; j++) if (opt.Elements[j] is PdfString s) valuesList.Add(s.Value);
                    string[] choices = [.. valuesList];
                    if (choices.Length != opt.Elements.Count || choices.Distinct(StringComparer.Ordinal).Count() != choices.Length) { Unsupported++; continue; }
                    string current = f.Elements.GetString("/V");
                    if (current.Length == 0 && !choices.Contains("")) { Unsupported++; continue; }
                    if (!choices.Contains(current)) { Unsupported++; continue; }
                    // Without the Combo flag (bit 18) the field is drawn as a scrolling list.
                    bool list = (flags & 0x20000) == 0;
                    Bind([f], null, false);
                    var info = new Field(name, current, choices, 120, false, true, list);
                    _bindings.Add(new Binding(info, v =>
                    {
                        if (list) WriteListAppearance(_doc, f, f, choices, v);
                        else WriteTextAppearance(_doc, form, f, f, v, false);
                        f.Elements.SetString("/V", v);
                        // Der Auswahlindex gehört zum vorherigen Wert.
                        f.Elements.Remove("/I");
                    }));
                    continue;
                }
                // Bit 17 is Pushbutton; only checkboxes and radios pass.
                if (f.Elements.GetName("/FT") == "/Btn" && (flags & (1 << 16)) == 0)
                {
                    var widgets = new List<PdfDictionary>();
                    if (split)
                    {
                        var kids = f.Elements.GetArray("/Kids")!;
                        for (int j = 0; j < kids.Elements.Count; j++)
                        {
                            var w = kids.Elements.GetDictionary(j);
                            if (w is not null && w.Elements.GetName("/Subtype") == "/Widget") widgets.Add(w);
                        }
                        if (widgets.Count != kids.Elements.Count || widgets.Any(static w => w.Elements.ContainsKey("/AA") || w.Elements.ContainsKey("/A") || w.Elements.ContainsKey("/T") || (w.Elements.GetInteger("/Ff") & 1) != 0)) { Unsupported++; continue; }
                    }
                    else widgets.Add(f);
                    var states = widgets.Select(w => w.Elements.GetDictionary("/AP")?.Elements.GetDictionary("/N")).ToArray();
                    // Each widget needs exactly one on-state besides /Off in its normal
                    // appearance.
                    if (states.Any(s => s is null || !s.Elements.ContainsKey("/Off") || s.Elements.Keys.Count(k => k != "/Off") != 1)) { Unsupported++; continue; }
                    var names = states.Select(s => s!.Elements.Keys.Single(k => k != "/Off")).ToArray();
                    bool radio = (flags & (1 << 15)) != 0;
                    // Radio widgets need distinct on-states so that a value selects one widget.
                    // Checkbox widgets may share one and then toggle together.
                    if (radio && names.Distinct().Count() != names.Length) { Unsupported++; continue; }
                    var allowed = new[] { "/Off" }.Concat(names.Distinct()).ToArray();
                    string current = f.Elements.GetName("/V");
                    // A missing /V is read as the off state.
                    if (current.Length == 0) current = "/Off";
                    if (!allowed.Contains(current)) { Unsupported++; continue; }
                    Bind(widgets, names, radio);
                    var info = new Field(name, current, allowed, 0, false);
                    _bindings.Add(new Binding(info, v =>
                    {
                        f.Elements.SetName("/V", v);
                        // The appearance state follows the value: matching widgets show their
                        // on-state and all others /Off.
                        for (int j = 0; j < widgets.Count; j++) widgets[j].Elements.SetName("/AS", names[j] == v ? v : "/Off");
                    }));
                    continue;
                }
                Unsupported++;
            }
        }
        catch
        {
            // The constructor failed, so no caller can dispose the document.
            _doc.Dispose();
            throw;
        }
    }

    // Höchstens WinAnsi (Latin-1 + typische Zusatzzeichen) —
    // kein still ersetzter Text, sondern klare Ablehnung bei anderen Zeichen.
    internal static byte EncodeWinAnsi(char ch)
    {
        // Printable ASCII and 160–255 map to the same byte value.
        if (ch is >= ' ' and <= '~' or >= (char)160 and <= (char)255) return (byte)ch;
        const string ansi = "€\0‚ƒ„…†‡ˆ‰Š‹Œ\0Ž\0\0‘’“”•–—˜™š›œ\0žŸ";
        int i = ansi.IndexOf(ch);
        // The string maps index i to byte 128+i. Its '\0' slots are holes, so '\0' itself must not
        // match.
        if (i >= 0 && ch != '\0') return (byte)(128 + i);
        throw new NotSupportedException("Dieses Textfeld unterstützt aktuell westeuropäische Zeichen (inkl. Umlaute und Eurozeichen). Andere Zeichen werden nicht still ersetzt.");
    }

    internal static void WriteTextAppearance(PdfDocument doc, PdfDictionary form, PdfDictionary field, PdfDictionary widget, string value, bool multiline)
    {
        static string N(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);
        // Line endings are normalised before the single-line check, so "\r" alone also counts as a
        // break.
        string text = value.Replace("\r\n", "\n").Replace('\r', '\n');
        if (!multiline && text.Contains('\n')) throw new ArgumentException("Einzeiliges Feld.");
        PdfRectangle r = widget.Elements.GetRectangle("/Rect");
        double width = Math.Abs(r.X2 - r.X1), height = Math.Abs(r.Y2 - r.Y1);
        if (!double.IsFinite(width) || !double.IsFinite(height) || width is < 4 or > 20_000 || height is < 5 or > 20_000) throw new NotSupportedException("Ungültige Formularfeldgröße.");
        string da = field.Elements.GetString("/DA"); if (string.IsNullOrWhiteSpace(da)) da = form.Elements.GetString("/DA");
        var font = Regex.Match(da, @"(?:^|\s)([0-9]+(?:\.[0-9]+)?)\s+Tf\b");
        // The size comes from the "n Tf" operator in /DA, taken from the field first and then from
        // the form. It is clamped to 4–144 and defaults to 10.
        double requested = font.Success && double.TryParse(font.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var f) && f > 0 ? Math.Clamp(f, 4, 144) : 10;
        string[] lines = text.Split('\n');
        int longest = Math.Max(1, lines.Max(x => x.Length));
        // Auto-Size hält den Text lesbar und begrenzt die Größe an Zeilenzahl ebenso wie Feldbreite.
        double size = Math.Min(requested, Math.Min((height - 3) / (lines.Length * 1.25), (width - 4) / (longest * 1.05)));
        if (size < 3) throw new ArgumentException("Text passt nicht in das Formularfeld. Bitte kürzen.");
        // /Q 1 centres, 2 right-aligns and anything else left-aligns; the field's value wins over
        // the form's.
        int q = field.Elements.ContainsKey("/Q") ? field.Elements.GetInteger("/Q") : form.Elements.GetInteger("/Q");
        var sb = new StringBuilder();
        // Nur eigene Felder (/SelvaBexField) erhalten einen umschließenden Rahmen.
        // Normale PDF-Felder behalten ihren Borderless-Stil.
        if (widget.Elements.GetBoolean("/SelvaBexField")) sb.Append($"q 1 g 0.25 G 1 w 0.5 0.5 {N(width - 1)} {N(height - 1)} re B Q\n");
        sb.Append($"/Tx BMC\nq 1 1 {N(width - 2)} {N(height - 2)} re W n\nBT /F0 {N(size)} Tf 0 g\n");
        for (int l = 0; l < lines.Length; l++)
        {
            string line = lines[l];
            // Width is estimated at 0.53 em per character rather than measured, so centring is
            // approximate.
            double extent = line.Length * size * .53;
            double x = q switch { 1 => Math.Max(2, (width - extent) / 2), 2 => Math.Max(2, width - extent - 2), _ => 2d };
            // Multiline text runs downward from the top at 1.25× spacing. A single line is centred
            // vertically with a small baseline lift.
            double y = multiline ? height - size - 2 - l * size * 1.25 : (height - size) / 2 + size * .12;
            // Hex strings need no escaping of parentheses or backslashes.
            sb.Append($"1 0 0 1 {N(x)} {N(y)} Tm <{Convert.ToHexString(line.Select(EncodeWinAnsi).ToArray())}> Tj\n");
        }
        sb.Append("ET Q EMC\n");
        WriteAppearanceStream(doc, widget, width, height, sb);
    }

    internal static void WriteListAppearance(PdfDocument doc, PdfDictionary field, PdfDictionary widget, string[] choices, string value)
    {
        static string N(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);
        PdfRectangle r = widget.Elements.GetRectangle("/Rect");
        double width = Math.Abs(r.X2 - r.X1), height = Math.Abs(r.Y2 - r.Y1);
        if (!double.IsFinite(width + height) || width < 6 || height < 6 || width > 20_000 || height > 20_000) throw new ArgumentException("Ungültige Listenfeldgröße.");
        var font = Regex.Match(field.Elements.GetString("/DA"), @"(?:^|\s)([0-9]+(?:\.[0-9]+)?)\s+Tf\b");
        double size = Math.Min(font.Success && double.TryParse(font.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var f) && f > 0 ? Math.Clamp(f, 4, 144) : 10,
            Math.Min(height - 3, (width - 5) / Math.Max(1, choices.Max(x => x.Length) * .62)));
        if (size < 3) throw new ArgumentException("Auswahltext passt nicht in das Listenfeld.");
        double row = size * 1.35;
        // At height 60 and size 10, a row is 13.5 high and floor(58/13.5)=4 rows fit.
        int visible = Math.Max(1, (int)Math.Floor((height - 2) / row));
        int index = Array.IndexOf(choices, value); if (index < 0) throw new ArgumentException("Ungültiger Listenwert.");
        // The selection becomes the last visible row when it lies past the window. Index 6 with 4
        // rows gives top 3, which shows rows 3–6.
        int top = Math.Max(0, index - visible + 1);
        // /TI is kept in line with the drawn scroll position.
        field.Elements.SetInteger("/TI", top);
        var sb = new StringBuilder($"q 1 g 0.25 G 1 w 0.5 0.5 {N(width - 1)} {N(height - 1)} re B 1 1 {N(width - 2)} {N(height - 2)} re W n\n");
        for (int p = top; p < Math.Min(choices.Length, top + visible); p++)
        {
            double y = height - 1 - (p - top + 1) * row;
            if (p == index) sb.Append($"0.80 0.88 0.96 rg 1 {N(y)} {N(width - 2)} {N(row)} re f\n");
            string txt = Convert.ToHexString(choices[p].Select(EncodeWinAnsi).ToArray());
            sb.Append($"BT /F0 {N(size)} Tf 0 g 1 0 0 1 2 {N(y + size * .22)} Tm <{txt}> Tj ET\n");
        }
        sb.Append("Q\n");
        WriteAppearanceStream(doc, widget, width, height, sb);
    }

    private static void WriteAppearanceStream(PdfDocument doc, PdfDictionary widget, double w, double h, StringBuilder content)
    {
        static string N(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);
        // This is an unembedded standard Helvetica with WinAnsiEncoding, matching the bytes from
        // EncodeWinAnsi. A new font object is added for each stream.
        var font = new PdfDictionary(doc); font.Elements.SetName("/Type", "/Font"); font.Elements.SetName("/Subtype", "/Type1"); font.Elements.SetName("/BaseFont", "/Helvetica"); font.Elements.SetName("/Encoding", "/WinAnsiEncoding");
        doc.Internals!.AddObject(font);
        var fonts = new PdfDictionary(doc); fonts.Elements["/F0"] = font.ReferenceNotNull;
        var resources = new PdfDictionary(doc); resources.Elements["/Font"] = fonts;
        var ap = new PdfDictionary(doc); ap.Elements.SetName("/Type", "/XObject"); ap.Elements.SetName("/Subtype", "/Form"); ap.Elements.SetInteger("/FormType", 1);
        // The BBox equals the widget size, so content coordinates are local to the field.
        ap.Elements["/BBox"] = new PdfLiteral($"[0 0 {N(w)} {N(h)}]"); ap.Elements["/Resources"] = resources;
        // The content holds only numbers, operators and hex text, so ASCII covers it.
        ap.CreateStream(Encoding.ASCII.GetBytes(content.ToString())); doc.Internals.AddObject(ap);
        var normal = widget.Elements.GetDictionary("/AP"); if (normal is null) widget.Elements["/AP"] = normal = new PdfDictionary(doc);
        // Only the normal appearance is replaced; other /AP entries stay.
        normal.Elements["/N"] = ap.ReferenceNotNull;
    }

    public void SaveCopy(string destination, IReadOnlyList<string> values)
    {
        // Values are matched to Fields by position.
        if (values.Count != _bindings.Count) throw new ArgumentException("Ungültige Formularwerte.");
        string target = Path.GetFullPath(destination);
        if (!target.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) || File.Exists(target) || Directory.Exists(target)) throw new IOException("Bitte einen neuen PDF-Dateinamen wählen.");
        // Option, registrierte Grenze und sicherer interner Text vollständig vor Dateisystemeffekten prüfen.
        for (int i = 0; i < values.Count; i++)
        {
            var info = _bindings[i].Info; string v = values[i];
            if (info.Options is not null ? !info.Options.Contains(v)
                : v.Length > info.MaxLength || (!info.Multiline && (v.Contains('\n') || v.Contains('\r'))))
                throw new ArgumentException("Ungültiger Wert: " + info.Name);
        }
        // The temp file sits in the destination directory so the final move stays on the same
        // volume.
        string temp = Path.Combine(Path.GetDirectoryName(target)!, ".lormevel-form-" + Guid.NewGuid().ToString("N") + ".tmp");
        bool temporaryCreated = false;
        try
        {
            // Only changed values are rebuilt, so untouched fields keep their existing appearance
            // streams and /V entries byte for byte. Each written value is recorded, so a later call
            // after a refused save compares against what the document now holds.
            for (int i = 0; i < values.Count; i++) if (values[i] != _bindings[i].Info.Value) { _bindings[i].Set(values[i]); _bindings[i] = _bindings[i] with { Info = _bindings[i].Info with { Value = values[i] } }; }
            // The flag means "a temp file exists and has not been moved". It is set before Save so
            // that a failed or partial write is still deleted in the finally block.
            using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
            { temporaryCreated = true; _doc.Save(output, false); output.Flush(true); }
            // Unabhängige Relade-Prüfung im isolierten Temp-Bereich; die Anwendungsdatei ist bis dahin
            // weder Schreibziel des PDFsharp-Dokuments noch anderweitig verändert.
            using (var verify = new PdfFormSession(temp))
            {
                var checkedFields = verify.Fields;
                if (checkedFields.Count != values.Count || verify.Unsupported != Unsupported ||
                    !checkedFields.Select(static f => f.Name).SequenceEqual(Fields.Select(static f => f.Name)) ||
                    !checkedFields.Select(static f => f.Value).SequenceEqual(values)) throw new InvalidDataException("Formularwerte konnten nicht verifiziert werden.");
            }
            // File.Move without overwrite fails if the destination appeared after the check above;
            // the temp file is then removed.
            File.Move(temp, target);
            // Once moved, the temp path no longer exists, so cleanup is switched off.
            temporaryCreated = false;
        }
        finally { if (temporaryCreated) { try { File.Delete(temp); } catch { } } }
    }

    public void Dispose()
    {
        _doc.Dispose();
    }

    private sealed record Binding(Field Info, Action<string> Set);

    public sealed record Field(string Name, string Value, string[]? Options, int MaxLength, bool Multiline, bool Choice = false, bool ListChoice = false);
    public sealed record Widget(int FieldIndex, int Page, double X, double Y, double Width, double Height, string? OnValue, bool Radio);
}
