/*
 * Draws each page's markups (boxes, text, arrows, signatures, symbols and form fields) onto
 * per-page overlay canvases, lets the user place new form fields, and exports an edited copy of
 * the PDF. Mark coordinates are fractions of the page (0..1) and are multiplied by each slot's
 * container size when drawn. Saving copies the marks and rotations, checks the source file again,
 * runs PrepareForExport on each mark and writes the copy on a background task while _busy blocks
 * other actions. Placing a field sizes it from default point dimensions, snaps it, clamps it,
 * gives it a unique name, adds it to _marks and redraws every overlay from state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.IO;
using Microsoft.Win32;
using LormeVel.Core;



namespace LormeVel;

public partial class DocumentView : UserControl
{
    /// <summary>
    /// In form mode this saves the inline form instead of exporting. Otherwise it needs an idle
    /// view, pending edits and an open preview path.
    /// </summary>
    async void SaveEdit_Click(object sender, RoutedEventArgs e)
    {
        if (FormMode) { SaveInlineForm(); return; }
        if (_busy || !HasEdits || _previewPath is null) return;
        if (!SourceUnchanged()) { ShowError(new IOException("Die Quelldatei wurde seit dem Öffnen geändert. Bitte öffne sie in einem neuen Programmfenster.")); return; }
        var source = _previewPath;
        // The default name is the project display name (or the source name) plus
        // "-bearbeitet.pdf". The source folder is suggested only when there is no project name.
        var dialog = new SaveFileDialog { Filter = "PDF-Dateien (*.pdf)|*.pdf", FileName = Path.GetFileNameWithoutExtension(_projectDisplayName ?? source) + "-bearbeitet.pdf", InitialDirectory = _projectDisplayName is null ? Path.GetDirectoryName(source) : null, DefaultExt = ".pdf", AddExtension = true, OverwritePrompt = false };
        if (dialog.ShowDialog(Host) != true) return;
        // The Pro check comes after the file is chosen. When any mark is a form field and Pro is
        // missing, it shows a notice and returns without writing.
        if (_marks.Any(m => PdfFormDesigner.IsField(m.Kind)) && !CanDesignForms) {
            DesignDialog.Show(Host!, "Formularerstellung und Export neu erstellter Formularfelder erfordern Pro.", "Formular-Designer", MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.OK, "Statisch exportieren");
            return;
        }
        // The copies give the background save fixed inputs even if _marks or _rotations change
        // while it runs.
        var marks = _marks.ToArray(); var rotations = new Dictionary<int, int>(_rotations);
        _busy = true; UpdateControls(); SetStatus("Bearbeitete PDF wird gespeichert …");
        // The source is checked a second time because the user may take any amount of time in the
        // dialog. PrepareForExport runs on the UI thread, and only SaveCopy runs on the background
        // task.
        try { if (!SourceUnchanged()) throw new IOException("Die Quelldatei wurde geändert."); marks = marks.Select(PrepareForExport).ToArray(); await Task.Run(() => PdfMarkupService.SaveCopy(source, dialog.FileName, marks, rotations)); SetStatus(L.T("PDF exportiert. Bearbeitungsprojekt bleibt geöffnet.")); }
        catch (Exception ex) { ShowError(ex); }
        finally { _busy = false; UpdateControls(); }
    }
    /// <summary>
    /// Clears every overlay and rebuilds it in a fixed order: marks, an unsaved live mark, word
    /// selection, object handles, snap guides, then the drag preview. Later children paint above
    /// earlier ones.
    /// </summary>
    void RedrawOverlays()
    {
        foreach (var s in _slots) s.Overlay.Children.Clear();
        // The entry at _liveIndex is replaced by _liveMark so an edit in progress shows its
        // current shape. Marks whose page has no slot are skipped.
        for (var i = 0; i < _marks.Count; i++) { var m = i == _liveIndex && _liveMark is not null ? _liveMark : _marks[i]; if (m.Page >= 0 && m.Page < _slots.Count) DrawMarkup(_slots[m.Page], m); }
        // A negative _liveIndex means the live mark is not yet in _marks, so it is drawn in
        // addition to them.
        if (_liveIndex < 0 && _liveMark is { Page: >= 0 } l && l.Page < _slots.Count) DrawMarkup(_slots[l.Page], l);
        if (_selectedPage >= 0 && _selectedPage < _slots.Count)
        {
            var slot = _slots[_selectedPage];
            foreach (var w in _selectedWords)
                AddRectangle(slot, w.Box.X, w.Box.Y, w.Box.Width, w.Box.Height, new SolidColorBrush(Color.FromArgb(80, 0, 110, 220)), null);
        }
        // Handles are drawn only in Object mode and only for a valid index.
        if (_objectIndex >= 0 && _objectIndex < _marks.Count && _mode == ReaderMode.Object) { var o = _marks[_objectIndex]; if (o.Page >= 0 && o.Page < _slots.Count) DrawHandles(_slots[o.Page], o); }
        DrawSnapGuides();
        // The drag preview uses Min and Abs so dragging in any direction works. For example, start
        // (0.6, 0.2) and end (0.4, 0.5) give a box at x 0.4, y 0.2 with width 0.2 and height 0.3.
        if (_gesture && _mode != ReaderMode.Object && _gesturePage >= 0 && _gesturePage < _slots.Count)
        {
            var s = _slots[_gesturePage]; var a = _gestureStart; var b = _gestureEnd;
            if (_mode == ReaderMode.Arrow) DrawMarkup(s, new PdfMarkup(_gesturePage, MarkupKind.Arrow, a.X, a.Y, b.X, b.Y, "", 12, "Arial", false, false, null, null, 0xFF000000, null, null, MarkupAlignment.Left));
            else AddRectangle(s, Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Abs(a.X - b.X), Math.Abs(a.Y - b.Y), new SolidColorBrush(Color.FromArgb(30, 179, 0, 0)), Brushes.Firebrick);
        }
    }
    /// <summary>
    /// Takes the position and size as page fractions. The stroke is at least 0.7 wide and grows
    /// with the page, so an 800-wide container gives 2.
    /// </summary>
    static void AddRectangle(PageSlot slot, double x, double y, double w, double h, Brush? fill, Brush? stroke)
    {
        var r = new System.Windows.Shapes.Rectangle { Width = w * slot.Container.Width, Height = h * slot.Container.Height, Fill = fill, Stroke = stroke, StrokeThickness = stroke is null ? 0 : Math.Max(.7, slot.Container.Width / 400) };
        Canvas.SetLeft(r, x * slot.Container.Width); Canvas.SetTop(r, y * slot.Container.Height);
        slot.Overlay.Children.Add(r);
    }
    /// <summary>
    /// Stroke widths convert points to device units (×4/3) and apply the zoom. For example, 1.5 pt
    /// at zoom 2 gives 4.
    /// </summary>
    void DrawMarkup(PageSlot slot, PdfMarkup m)
    {
        var red = ArgbBrush(m.StrokeArgb);
        // Draws in pixel coordinates, using the mark's stroke brush and the slot captured from the
        // enclosing method.
        void Line(double x1, double y1, double x2, double y2)
        {
            var line = new System.Windows.Shapes.Line { X1 = x1, Y1 = y1, X2 = x2, Y2 = y2, Stroke = red, StrokeThickness = m.StrokePoints * 4.0 / 3 * _displayZoom };
            slot.Overlay.Children.Add(line);
        }
        // Normalizes the two corners so a mark drawn in any direction gives a positive width and
        // height.
        var left = Math.Min(m.X1, m.X2); var top = Math.Min(m.Y1, m.Y2); var w = Math.Abs(m.X2 - m.X1); var h = Math.Abs(m.Y2 - m.Y1);
        // Form fields are drawn only by DrawDesignedField and get no frame from this method.
        if (PdfFormDesigner.IsField(m.Kind)) {
            DrawDesignedField(slot, m, left, top, w, h); return;
        }
        if (m.Kind == MarkupKind.Arrow)
        {
            var a = new Point(m.X1 * slot.Container.Width, m.Y1 * slot.Container.Height);
            var b = new Point(m.X2 * slot.Container.Width, m.Y2 * slot.Container.Height);
            var angle = Math.Atan2(b.Y - a.Y, b.X - a.X);
            // The head is 16 × zoom long but never more than 45% of the shaft. A 20-pixel arrow at
            // zoom 1 gets a 9-pixel head.
            var len = Math.Min(16 * _displayZoom, Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y)) * .45);
            Line(a.X, a.Y, b.X, b.Y);
            // The two barbs point back from the tip at ±0.5 radian from the shaft direction.
            Line(b.X, b.Y, b.X - len * Math.Cos(angle - .5), b.Y - len * Math.Sin(angle - .5));
            Line(b.X, b.Y, b.X - len * Math.Cos(angle + .5), b.Y - len * Math.Sin(angle + .5));
            return;
        }
        // Every remaining kind gets a filled, stroked rectangle first, and the kind-specific
        // content is laid on top of it.
        var x = left * slot.Container.Width; var y = top * slot.Container.Height; var width = w * slot.Container.Width; var height = h * slot.Container.Height;
        var rect = new System.Windows.Shapes.Rectangle { Width = width, Height = height, Fill = ArgbBrush(m.FillArgb), Stroke = red, StrokeThickness = m.StrokePoints * 4.0 / 3 * _displayZoom };
        Canvas.SetLeft(rect, x); Canvas.SetTop(rect, y); slot.Overlay.Children.Add(rect);
        if (m.Kind == MarkupKind.Text)
        {
            var inset = 2.6666666666666665 * _displayZoom; // 2pt at 96/72 scale
            // The inset is taken off both sides, with the size kept at zero or more. ClipToBounds
            // stops long text from spilling outside the box.
            var tb = new TextBlock { Text = m.Text, Foreground = ArgbBrush(m.Ink), FontFamily = InstalledFontResolver.PreviewFamily(m.FontFamily), FontWeight = m.Bold ? FontWeights.Bold : FontWeights.Normal, FontStyle = m.Italic ? FontStyles.Italic : FontStyles.Normal, FontSize = m.FontSize * 4.0 / 3 * _displayZoom, Width = Math.Max(0, width - inset * 2), Height = Math.Max(0, height - inset * 2), ClipToBounds = true, TextAlignment = m.Alignment == MarkupAlignment.Center ? TextAlignment.Center : m.Alignment == MarkupAlignment.Right ? TextAlignment.Right : TextAlignment.Left };
            Canvas.SetLeft(tb, x + inset); Canvas.SetTop(tb, y + inset); slot.Overlay.Children.Add(tb);
        }
        else if (m.Kind == MarkupKind.Signature)
        {
            // A PNG signature is scaled uniformly into the box, and no stroke drawing follows.
            if (SignaturePath.IsPng(m.Text))
            {
                var image = new System.Windows.Controls.Image { Source = SignaturePng.Bitmap(m.Text), Width = width, Height = height, Stretch = Stretch.Uniform, IsHitTestVisible = false };
                Canvas.SetLeft(image, x); Canvas.SetTop(image, y); slot.Overlay.Children.Add(image);
                return;
            }
            // Vector strokes are mapped into a box that Fit computes from the signature's aspect
            // ratio. Each point is taken as a fraction of that box.
            var initial = SignatureGeometry.Fit(x, y, width, height, SignatureGeometry.Aspect(m.Text));
            foreach (var stroke in SignaturePath.Decode(m.Text))
            {
                var shape = new System.Windows.Shapes.Polyline { Stroke = ArgbBrush(m.Ink), StrokeThickness = 1.6 * _displayZoom, StrokeLineJoin = PenLineJoin.Round, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, IsHitTestVisible = false };
                foreach (var p in stroke) shape.Points.Add(new Point(initial.X + p.X * initial.Width, initial.Y + p.Y * initial.Height));
                slot.Overlay.Children.Add(shape);
            }
        }
        else if (m.Kind == MarkupKind.Symbol)
        {
            var label = SymbolVisual(m);
            // The Viewbox scales the symbol uniformly to fill the mark's box.
            var symbol = new Viewbox { Child = label, Width = w * slot.Container.Width, Height = h * slot.Container.Height, Stretch = Stretch.Uniform };
            Canvas.SetLeft(symbol, left * slot.Container.Width); Canvas.SetTop(symbol, top * slot.Container.Height); slot.Overlay.Children.Add(symbol);
        }
    }
    static bool IsFormDrawingMode(ReaderMode mode) => mode is ReaderMode.FormText or ReaderMode.FormMultiline or ReaderMode.FormCheck or ReaderMode.FormRadio or ReaderMode.FormCombo or ReaderMode.FormList;
    /// <summary>
    /// Reads the Pro flag from the running App each time it is used.
    /// </summary>
    bool CanDesignForms => ((App)Application.Current).IsPro;
    /// <summary>
    /// Runs only when idle, with the Select tool, outside form mode and with a document open. The
    /// menu is rebuilt on each click and opened next to the button.
    /// </summary>
    void DesignForm_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || _tool != Tool.Select || FormMode || _previewPath is null) return;
        if (!CanDesignForms) {
            DesignDialog.Show(Host!, "Formularerstellung gehört zu Pro. Lizenz in den Einstellungen aktivieren.", "Formular-Designer", MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.OK, "Statisch exportieren");
            return;
        }
        var menu = new ContextMenu { PlacementTarget = DesignFormButton, Placement = System.Windows.Controls.Primitives.PlacementMode.Right };
        foreach (var (label, mode) in new[] { ("Textfeld", ReaderMode.FormText), ("Mehrzeiliges Textfeld", ReaderMode.FormMultiline), ("Checkbox", ReaderMode.FormCheck), ("RadioButton (Gruppe)", ReaderMode.FormRadio), ("Dropdown", ReaderMode.FormCombo), ("Listenfeld", ReaderMode.FormList) })
        {
            var item = new MenuItem { Header = L.T(label) };
            // Clearing _newRadioGroup makes a radio button placed from this item join the most
            // recent radio group.
            item.Click += (_, _) => { _newRadioGroup = false; SetMode(mode); SetStatus(L.T("Zum Platzieren klicken · Esc beendet das Werkzeug.")); };
            menu.Items.Add(item);
        }
        var radio = new MenuItem { Header = L.T("RadioButton (neue Gruppe)") };
        // Setting the flag makes the next radio button start a new group.
        radio.Click += (_, _) => { _newRadioGroup = true; SetMode(ReaderMode.FormRadio); SetStatus(L.T("Neue Radio-Gruppe platzieren.")); };
        menu.Items.Add(radio);
        DesignFormButton.ContextMenu = menu; menu.IsOpen = true;
    }
    /// <summary>
    /// The point is a page fraction. Rotated pages, a changed source and pages that fail
    /// CheckEditablePage are refused through the error path.
    /// </summary>
    void PlaceFormField(int page, Point point)
    {
        if (!CanDesignForms || _tool != Tool.Select || FormMode) return;
        try {
            if (_rotations.ContainsKey(page)) throw new NotSupportedException("Formularfelder auf gedrehten Seiten noch nicht verfügbar.");
            if (!SourceUnchanged()) throw new IOException("Quelldatei wurde geändert. Bitte erneut öffnen.");
            PdfMarkupService.CheckEditablePage(_previewPath!, page);
            var kind = _mode switch { ReaderMode.FormCheck => MarkupKind.FormCheck, ReaderMode.FormRadio => MarkupKind.FormRadio, ReaderMode.FormCombo => MarkupKind.FormCombo, ReaderMode.FormList => MarkupKind.FormList, _ => MarkupKind.FormText };
            // The density is device pixels per PDF point at the current zoom. For example, a 200
            // pt width at zoom 1 is about 266.7 pixels, which is 0.333 of an 800-wide page.
            var slot = _slots[page]; var density = 96.0 / 72 * _displayZoom;
            var (wpt, hpt) = PdfFormDesigner.DefaultSize(kind, _mode == ReaderMode.FormMultiline);
            var w = wpt * density / slot.Container.Width; var h = hpt * density / slot.Container.Height;
            // A default field larger than the page cannot fit, so it is refused instead of
            // clamped.
            if (w > 1 || h > 1) throw new NotSupportedException("Seite zu klein für die Standardfeldgröße.");
            // The left, centre and right edges, and on the next line the top, middle and bottom,
            // are offered for snapping. The returned offset shifts the whole field.
            var snap = SnapAxis(page, true, [point.X, point.X + w / 2, point.X + w], -1);
            var snappedY = SnapAxis(page, false, [point.Y, point.Y + h / 2, point.Y + h], -1);
            // The clamp keeps the whole field on the page after snapping.
            var x = Math.Clamp(point.X + snap.offset, 0, 1 - w); var y = Math.Clamp(point.Y + snappedY.offset, 0, 1 - h);
            var field = NewFormField(new PdfMarkup(page, kind, x, y, x + w, y + h, "", 12, "Arial", false, false, null, null, 0xFF000000, null, null, MarkupAlignment.Left, "", "Option1", false, false, _mode == ReaderMode.FormMultiline));
            PdfFormDesigner.Validate(field);
            // RememberEdit is called before the field is added, and the object selection is
            // cleared.
            RememberEdit(); _marks.Add(field); _objectIndex = -1; ClearSnapGuides(); RedrawOverlays(); UpdateControls(); SetStatus(L.T("Formularfeld platziert · weiter klicken oder Esc."));
        }
        catch (Exception ex) { ClearSnapGuides(); ShowError(ex); }
    }
    /// <summary>
    /// Gives a new field a name not used by any existing field, plus kind-specific defaults. A
    /// multiline field has kind FormText, so it is named "Textfeld".
    /// </summary>
    PdfMarkup NewFormField(PdfMarkup field)
    {
        string prefix = field.Kind switch { MarkupKind.FormText => "Textfeld", MarkupKind.FormCheck => "Checkbox", MarkupKind.FormCombo => "Dropdown", MarkupKind.FormList => "Liste", _ => "Gruppe" };
        string name = prefix; bool required = false;
        if (field.Kind == MarkupKind.FormRadio)
        {
            var last = _marks.LastOrDefault(m => m.Kind == MarkupKind.FormRadio);
            // A new group takes the smallest GroupN not used by any field. The flag is reset, so
            // one menu choice starts only one group.
            if (_newRadioGroup || last is null) { int group = 1; while (_marks.Any(m => PdfFormDesigner.IsField(m.Kind) && m.Text == "Gruppe" + group)) group++; name = "Gruppe" + group; _newRadioGroup = false; }
            else { name = last.Text; required = last.FormRequired; }
            // Picks the first OptionN not yet used within that group.
            int option = 1; while (_marks.Any(m => m.Kind == MarkupKind.FormRadio && m.Text == name && m.FormOption == "Option" + option)) option++;
            return field with { Text = name, FormOption = "Option" + option, FormLabel = "Option " + option, FormRequired = required, FontSize = 10 };
        }
        // Uses the smallest unused number. With Textfeld1 and Textfeld2 present, the new field
        // becomes Textfeld3.
        int n = 1; while (_marks.Any(m => PdfFormDesigner.IsField(m.Kind) && m.Text == name + n)) n++;
        // Choice fields start with two options and the first one selected. Checkboxes also get a
        // matching label.
        return field with { Text = name + n, FontSize = 10, FormLabel = field.Kind == MarkupKind.FormCheck ? "Checkbox " + n : null, FormChoices = PdfFormDesigner.IsChoice(field.Kind) ? "Option 1\nOption 2" : "", FormValue = PdfFormDesigner.IsChoice(field.Kind) ? "Option 1" : "" };
    }
}
