/*
 * The editing layer of a PDF document view: it tracks the current reader mode, enables the toolbar
 * to match busy, form and tool state, and turns mouse presses and moves into normalized page
 * gestures for selecting text, dragging objects, placing form fields or drawing marks.
 * BeginEditGesture must run first: it sets _gesturePage, _gestureStart and mouse capture, and
 * MoveEditGesture relies on all three. Text selection extracts words with PdfPig on a worker
 * thread and caches them per page. _selectionRequest acts as a generation counter, so any later
 * selection, clear or reset makes a pending extraction drop its result.
 */
using LormeVel.Core;
using Microsoft.Win32;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Principal;
using System.Text.Json;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace LormeVel;

public partial class DocumentView : UserControl
{
    /// <summary>
    /// _busy blocks SetMode and BeginEditGesture and disables every mode button. _closed makes an
    /// awaiting SelectTextAsync discard its result. _ready gates the control refresh in
    /// ClearSelection.
    /// </summary>
    private bool _ready, _busy, _closed, _settingName;
    private Point _dragStart;
    private PdfFileItem? _dragItem;
    private string? _previewPath, _lastOutput;
    private int _pageIndex, _pageCount, _previewGeneration;
    private double _zoom = 1;
    private Tool _tool;
    private Point _panStart;
    private double _panX, _panY;
    private bool _panning;
    private bool _mergeWorkspace;
    private bool _active;
    private (double X, double Y, int Page)? _hiddenPosition;

    private const string ObjectClipboardFormat = "lormeVel.Markup.v1";
    /// <summary>
    /// Together with _sourceLength this forms the file stamp that CaptureSourceStamp records and
    /// SourceUnchanged compares.
    /// </summary>
    private DateTime _sourceWriteUtc;
    private bool _newRadioGroup;
    /// <summary>
    /// _dragOriginal holds the mark as it was when an object drag began. Each move rebuilds the
    /// mark from it plus the total delta, so snapping does not build up across moves.
    /// </summary>
    private PdfMarkup? _liveMark, _dragOriginal;

    private string[]? _savedFormValues, _savedFormOriginal;
    private long _historyBranch, _savedHistoryBranch;
    private int _savedUndoCount, _savedRedoCount;
    private PdfFormSession.Field[]? _formFields;
    private bool _formSync;
    /// <summary>
    /// Generation counter for text selection; every increment makes an in-flight SelectTextAsync
    /// return without touching the selection.
    /// </summary>
    private int _selectionRequest;
    /// <summary>
    /// Gesture points are normalized page coordinates in the range 0..1, not pixels.
    /// </summary>
    private Point _gestureStart, _gestureEnd;
    private Point _dragPointerStart;
    private bool _gesture, _objectMoved;
    private int _dragPart = -1;
    private double? _guideX, _guideY;
    private const double PageGap = 20;
    private Point _autoOrigin;
    private bool _autoScrolling, _autoPressed, _layoutPending;
    private DateTime _autoStart;
    private const string DragFormat = "lormeVel.DocumentRow";

    private string _projectDisplayName = L.T("Neues Projekt");
    private string? _projectFilePath;

    private ReaderMode _mode = ReaderMode.Select;

    private void ObjectMode_Click(object sender, RoutedEventArgs e) => SetMode(ReaderMode.Object);
    private void SymbolMode_Click(object sender, RoutedEventArgs e) => SetMode(ReaderMode.Symbol);

    /// <summary>
    /// Resets the stamp before reading it, so a null path or a failing FileInfo leaves
    /// _sourceLength at -1, which SourceUnchanged treats as changed.
    /// </summary>
    private void CaptureSourceStamp(string? path)
    {
        _sourceLength = -1;
        _sourceWriteUtc = default;
        if (path == null) return;
        try
        {
            var info = new FileInfo(path);
            _sourceLength = info.Length;
            _sourceWriteUtc = info.LastWriteTimeUtc;
        }
        catch { }
    }

    /// <summary>
    /// Reports the previewed file as unchanged only when both length and last write time still
    /// match the stamp; any I/O exception counts as changed.
    /// </summary>
    private bool SourceUnchanged()
    {
        if (_previewPath == null || _sourceLength < 0) return false;
        try
        {
            var info = new FileInfo(_previewPath);
            return info.Length == _sourceLength && info.LastWriteTimeUtc == _sourceWriteUtc;
        }
        catch { return false; }
    }

    /// <summary>
    /// Form mode alone counts as having edits, even when no marks or rotations exist.
    /// </summary>
    private bool HasEdits => FormMode || _marks.Count > 0 || _rotations.Count > 0;
    private void SelectMode_Click(object sender, RoutedEventArgs e) => SetMode(ReaderMode.Select);
    private void PanMode_Click(object sender, RoutedEventArgs e) => SetMode(ReaderMode.Pan);
    private void TextMode_Click(object sender, RoutedEventArgs e) => SetMode(ReaderMode.Text);
    private void CoverMode_Click(object sender, RoutedEventArgs e) => SetMode(ReaderMode.Cover);
    private void HighlightMode_Click(object sender, RoutedEventArgs e) => SetMode(ReaderMode.Highlight);
    private void ArrowMode_Click(object sender, RoutedEventArgs e) => SetMode(ReaderMode.Arrow);
    private void FrameMode_Click(object sender, RoutedEventArgs e) => SetMode(ReaderMode.Frame);

    /// <summary>
    /// Ignored while busy, in form mode or during a gesture. Select and Pan pass the second check
    /// at any time; every other mode needs loaded pages and the Select tool. For example, with
    /// another tool active, Text is refused but Pan is accepted.
    /// </summary>
    private void SetMode(ReaderMode mode)
    {
        if (_busy || FormMode || _gesture) return;
        if (mode != ReaderMode.Select && mode != ReaderMode.Pan && (_pageCount == 0 || _tool != Tool.Select)) return;
        _mode = mode;
        _objectIndex = -1;
        ClearSelection();
        UpdateEditingControls();
    }

    private void UpdateEditingControls()
    {
        // The array order must match the numeric ReaderMode values, because index i is cast to
        // ReaderMode to find the active button; i < 2 keeps the first two (Select, Pan) usable
        // whatever the tool.
        Button[] modes = [SelectModeButton, PanModeButton, TextModeButton, CoverModeButton, HighlightModeButton, ArrowModeButton, FrameModeButton, ObjectModeButton, SymbolModeButton];
        for (var i = 0; i < modes.Length; i++)
        {
            modes[i].Tag = _mode == (ReaderMode)i ? "Active" : null;
            modes[i].IsEnabled = !_busy && _pageCount > 0 && (i < 2 || _tool == Tool.Select);
        }
        DesignFormButton.IsEnabled = !_busy && !FormMode && !_layoutPending && _tool == Tool.Select && _pageCount > 0;
        DesignFormButton.Tag = IsFormDrawingMode(_mode) ? "Active" : null;
        UndoEditButton.IsEnabled = CanUndoEdit;
        RedoEditButton.IsEnabled = CanRedoEdit;
        SaveEditButton.IsEnabled = !_busy && HasEdits;
        SaveProjectButton.IsEnabled = !_busy && !_layoutPending && !_gesture && _pageCount > 0 && _tool == Tool.Select && (HasEdits || EditsDirty || FormDirty || _history.CanUndo || _history.CanRedo || _projectFilePath != null);
        RotateLeftButton.IsEnabled = RotateRightButton.IsEnabled = !_busy && !_layoutPending && _pageCount > 0 && _tool == Tool.Select;
        SignatureButton.IsEnabled = !_busy && !_layoutPending && _tool == Tool.Select && _pageCount > 0;
        FillFormButton.IsEnabled = !_busy && _tool == Tool.Select && _pageCount > 0 && !HasEdits;
        // Form mode overrides the general rules above: every mode button, rotation and signature
        // is disabled, while saving and leaving form filling stay available.
        if (FormMode)
        {
            foreach (var mode in modes) mode.IsEnabled = false;
            SaveEditButton.IsEnabled = !_busy && !_layoutPending;
            RotateLeftButton.IsEnabled = RotateRightButton.IsEnabled = SignatureButton.IsEnabled = false;
            FillFormButton.IsEnabled = !_busy;
            FillFormButton.Tag = "Active";
            foreach (var slot in _slots) slot.FormLayer.IsEnabled = !_busy;
        }
        else
        {
            FillFormButton.Tag = null;
        }
        SaveProjectButton.ToolTip = L.T("Editierbares Projekt mit Verlauf speichern (Strg+S)");
        SaveEditButton.ToolTip = L.T(FormMode ? "Ausgefüllte PDF speichern (Strg+Umschalt+S)" : "Bearbeitete PDF exportieren (Strg+Umschalt+S)");
        CopyTextButton.IsEnabled = !_busy && _selectedText.Length > 0;
        // Joins only the non-empty parts, e.g. 3 marks, 1 rotation and unsaved state give "3
        // Objekte · 1 gedreht · Ungespeichert"; with nothing to report the label is empty.
        EditCountLabel.Text = string.Join(" · ", new[]
        {
            _marks.Count > 0 ? $"{_marks.Count} Objekte" : "",
            _rotations.Count > 0 ? $"{_rotations.Count} gedreht" : "",
            EditsDirty || FormDirty || ProjectHistoryDirty ? "Ungespeichert" : ""
        }.Where(x => x.Length > 0));
        // Only disables these buttons; nothing here enables them again once the edits are gone.
        if (HasEdits) MergeToolButton.IsEnabled = SplitToolButton.IsEnabled = PrintButton.IsEnabled = false;
        // Cursor priority: form mode, then auto-scrolling, then the mode; every drawing mode falls
        // through to the crosshair.
        PreviewPages.Cursor = FormMode ? Cursors.Arrow : _autoScrolling ? Cursors.ScrollAll : _mode == ReaderMode.Select ? Cursors.IBeam : _mode == ReaderMode.Pan ? Cursors.Hand : _mode == ReaderMode.Object ? Cursors.Arrow : Cursors.Cross;
    }

    /// <summary>
    /// Cancels any gesture before clearing the marks it may refer to. Bumping _selectionRequest
    /// orphans pending text extraction. Neither overlays nor controls are refreshed here.
    /// </summary>
    private void ResetEditing()
    {
        CancelEditGesture();
        _projectFilePath = null;
        ResetInlineForm();
        _marks.Clear();
        _rotations.Clear();
        ClearEditHistory();
        _objectIndex = -1;
        _dragOriginal = null;
        _wordCache.Clear();
        _selectedWords.Clear();
        _selectedPage = -1;
        _selectedText = "";
        _selectionRequest++;
        _gesture = false;
        _gesturePage = -1;
        _mode = ReaderMode.Select;
    }

    private void ClearSelection()
    {
        _selectionRequest++;
        _selectedWords.Clear();
        _selectedText = "";
        _selectedPage = -1;
        RedrawOverlays();
        if (_ready) UpdateEditingControls();
    }

    /// <summary>
    /// Divides by the container size and clamps to 0..1; Math.Max(1, …) avoids dividing by zero for
    /// an unsized container. On a 300×200 container, (150, 50) becomes (0.5, 0.25) and (-10, 250)
    /// becomes (0, 1).
    /// </summary>
    private static Point Normalized(Point p, PageSlot slot) => new(
        Math.Clamp(p.X / Math.Max(1, slot.Container.Width), 0, 1),
        Math.Clamp(p.Y / Math.Max(1, slot.Container.Height), 0, 1));

    /// <summary>
    /// Returns the index of the first slot under the mouse whose local position lies inside its
    /// bounds, or -1 when none does.
    /// </summary>
    private int HitPage(MouseEventArgs e)
    {
        for (var i = 0; i < _slots.Count; i++)
        {
            var slot = _slots[i];
            if (!slot.Container.IsMouseOver) continue;
            var p = e.GetPosition(slot.Container);
            if (p.X >= 0 && p.Y >= 0 && p.X <= slot.Container.Width && p.Y <= slot.Container.Height) return i;
        }
        return -1;
    }

    /// <summary>
    /// Returns true when the press was consumed, either as a completed click action or as a
    /// started, captured gesture.
    /// </summary>
    private bool BeginEditGesture(MouseButtonEventArgs e)
    {
        if (_mode == ReaderMode.Pan || _busy || _layoutPending) return false;
        var page = HitPage(e);
        if (page < 0) return false;
        PreviewScroll.Focus();
        ClearSelection();
        _gesturePage = page;
        _pageIndex = page;
        UpdateControls();
        _gestureStart = _gestureEnd = Normalized(e.GetPosition(_slots[page].Container), _slots[page]);
        // A double-click on an object in Select or Object mode switches to Object mode and opens
        // its editor directly, without starting a drag.
        if (e.ClickCount == 2 && _tool == Tool.Select && _mode is ReaderMode.Select or ReaderMode.Object)
        {
            var hit = HitObject(page, _gestureStart);
            if (hit.Index >= 0)
            {
                _mode = ReaderMode.Object;
                _objectIndex = hit.Index;
                _dragOriginal = null;
                _gesture = false;
                EditSelected();
                e.Handled = true;
                return true;
            }
        }
        // In Object mode a miss clears the object selection and consumes the click without
        // capturing the mouse; a hit remembers the mark and its grabbed part for the drag.
        if (_mode == ReaderMode.Object)
        {
            var hit = HitObject(page, _gestureStart);
            _objectIndex = hit.Index;
            _dragPart = hit.Part;
            _dragOriginal = null;
            _objectMoved = false;
            if (_objectIndex < 0)
            {
                RedrawOverlays();
                e.Handled = true;
                return true;
            }
            _dragOriginal = _marks[_objectIndex];
        }
        // Form-drawing modes act on the click alone: hitting an existing field selects it (a
        // double-click also edits it), otherwise a new field is placed. _gesturePage is reset, so
        // no move follows.
        if (IsFormDrawingMode(_mode))
        {
            var hit = HitObject(page, _gestureStart);
            if (hit.Index >= 0 && PdfFormDesigner.IsField(_marks[hit.Index].Kind))
            {
                _mode = ReaderMode.Object;
                _objectIndex = hit.Index;
                RedrawOverlays();
                UpdateControls();
                if (e.ClickCount == 2) EditSelected();
            }
            else PlaceFormField(page, _gestureStart);
            _gesturePage = -1;
            e.Handled = true;
            return true;
        }
        // Drawing modes snap the start point once here, so start and end begin at the same snapped
        // position.
        if (IsDrawingMode)
            _gestureEnd = _gestureStart = SnapPoint(page, _gestureStart, -1);
        // The gesture exists only if mouse capture succeeds, and the return value mirrors that.
        _gesture = PreviewScroll.CaptureMouse();
        if (WholeObjectDrag)
        {
            _dragPointerStart = e.GetPosition(PreviewScroll);
            _pageDragTimer.Start();
        }
        e.Handled = _gesture;
        return _gesture;
    }

    /// <summary>
    /// Does nothing unless a captured gesture exists on a page index that is still valid.
    /// </summary>
    private bool MoveEditGesture(MouseEventArgs e)
    {
        if (!_gesture || _gesturePage < 0 || _gesturePage >= _slots.Count) return false;
        if (WholeObjectDrag)
        {
            PreviewWholeDrag(e.GetPosition);
            e.Handled = true;
            return true;
        }
        _gestureEnd = Normalized(e.GetPosition(_slots[_gesturePage].Container), _slots[_gesturePage]);
        if (_mode == ReaderMode.Object && _dragOriginal != null && _objectIndex >= 0)
        {
            var delta = _gestureEnd - _gestureStart;
            var slot = _slots[_gesturePage];
            // Movement only counts once the pointer has moved 3 pixels on either axis. On a
            // 600-pixel-wide page, a delta of 0.004 is 2.4 px and is ignored, while 0.005 is 3 px
            // and starts the move. The |= keeps it started after that.
            _objectMoved |= Math.Abs(delta.X) * slot.Container.Width >= 3 || Math.Abs(delta.Y) * slot.Container.Height >= 3;
            // Always computed from the original mark and the total delta, never from the previous
            // frame.
            if (_objectMoved) _marks[_objectIndex] = SnapMove(_dragOriginal, delta, _dragPart);
        }
        else if (IsDrawingMode) _gestureEnd = DrawingEnd(_gesturePage, _gestureStart, _gestureEnd);
        RedrawOverlays();
        e.Handled = true;
        return true;
    }

    /// <summary>
    /// Captures the path and a new request id before awaiting, so the checks after the await can
    /// spot a superseded selection or a different file.
    /// </summary>
    private async Task SelectTextAsync(int page, Point a, Point b)
    {
        var path = _previewPath;
        if (path == null) return;
        var req = ++_selectionRequest;
        try
        {
            if (!_wordCache.TryGetValue(page, out var words))
            {
                words = await Task.Run<IReadOnlyList<SelectableWord>>(() =>
                {
                    // PdfPig numbers pages from 1, the view from 0.
                    using var document = UglyToad.PdfPig.PdfDocument.Open(path);
                    var pdfPage = document.GetPage(page + 1);
                    var result = new List<SelectableWord>();
                    if (pdfPage.Width <= 0 || pdfPage.Height <= 0) return result;
                    foreach (var word in pdfPage.GetWords())
                    {
                        var box = word.BoundingBox;
                        // Taking min and max over all four corners gives an axis-aligned box even
                        // for rotated words. Y is then flipped to a top-left origin: with height
                        // 800 and top 700, y = 1 - 0.875 = 0.125.
                        UglyToad.PdfPig.Core.PdfPoint[] corners = [box.TopLeft, box.TopRight, box.BottomLeft, box.BottomRight];
                        var left = corners.Min(c => c.X);
                        var right = corners.Max(c => c.X);
                        var bottom = corners.Min(c => c.Y);
                        var top = corners.Max(c => c.Y);
                        var x = left / pdfPage.Width;
                        var y = 1 - top / pdfPage.Height;
                        var width = (right - left) / pdfPage.Width;
                        var height = (top - bottom) / pdfPage.Height;
                        // Skips words whose normalized box is not finite or has no area.
                        if (!double.IsFinite(x + y + width + height) || width <= 0 || height <= 0) continue;
                        var letter = word.Letters[0];
                        // The color is opaque ARGB taken from the first letter; if conversion
                        // throws it stays black.
                        var color = 0xFF000000u;
                        try
                        {
                            var (red, green, blue) = letter.Color.ToRGBValues();
                            color |= Channel(red) << 16 | Channel(green) << 8 | Channel(blue);
                        }
                        catch { }
                        result.Add(new SelectableWord(word.Text, new Rect(x, y, width, height), letter.FontName ?? "Arial", letter.PointSize, color, word.TextOrientation == UglyToad.PdfPig.Content.TextOrientation.Horizontal, pdfPage.Width, pdfPage.Height));
                    }
                    return result;

                    // Maps a 0..1 channel to 0..255 with rounding and clamping; 0.5 gives 128.
                    static uint Channel(double value) => (uint)Math.Clamp(Math.Round(value * 255), 0, 255);
                });
                // After the await, drops the words if the view closed, a newer request started, or
                // the previewed file changed, so they are never cached under the wrong document.
                if (_closed || req != _selectionRequest || !string.Equals(path, _previewPath, StringComparison.OrdinalIgnoreCase)) return;
                // The cache holds at most 24 pages and is emptied entirely when that limit is
                // reached.
                if (_wordCache.Count >= 24) _wordCache.Clear();
                _wordCache[page] = words;
            }
            if (_closed || req != _selectionRequest) return;
            var area = new Rect(a, b);
            // Inflating the area lets a zero-size drag, which is a plain click, still hit the word
            // under it.
            area.Inflate(0.001, 0.001);
            _selectedWords = [.. words.Where(w => w.Box.IntersectsWith(area))];
            _selectedPage = page;
            var lines = new List<List<SelectableWord>>();
            // Words sorted by vertical center join the current line when their center lies within
            // max(0.002, 0.55 × the smaller height) of the line's first word. With heights of 0.02
            // the threshold is 0.011, so centers 0.100 and 0.108 share a line, while 0.115 starts
            // a new one.
            foreach (var word in _selectedWords.OrderBy(w => w.Box.Y + w.Box.Height / 2))
            {
                var line = lines.LastOrDefault();
                var center = word.Box.Y + word.Box.Height / 2;
                if (line == null || Math.Abs(center - (line[0].Box.Y + line[0].Box.Height / 2)) > Math.Max(.002, Math.Min(word.Box.Height, line[0].Box.Height) * .55)) lines.Add([word]);
                else line.Add(word);
            }
            // Within a line, words are ordered left to right and joined by spaces; lines are
            // joined by newlines.
            _selectedText = string.Join(Environment.NewLine, lines.Select(l => string.Join(" ", l.OrderBy(w => w.Box.X).Select(w => w.Text))));
            RedrawOverlays();
            UpdateEditingControls();
            SetStatus(words.Count == 0 ? "Keine Textebene vorhanden (Scan)." : _selectedWords.Count == 0 ? "Kein Text im Bereich." : $"{_selectedWords.Count} Wörter ausgewählt · Strg+C");
        }
        catch (Exception ex) { if (!_closed && req == _selectionRequest) SetStatus("Textauswahl nicht verfügbar: " + ex.Message); }
    }

    private void CopyText_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedText.Length == 0) return;
        try { System.Windows.Clipboard.SetText(_selectedText); SetStatus(L.T("Text kopiert.")); }
        catch (System.Exception ex) { ShowError(ex); }
    }

    /// <summary>
    /// Returns true without asking when nothing is dirty. Otherwise only an explicit confirmation
    /// returns true, and No is the default button. The trim removes trailing spaces and bullets
    /// from the tab title.
    /// </summary>
    private bool CanDiscardEdits()
    {
        if (!EditsDirty && !FormDirty && !ProjectHistoryDirty) return true;
        return DesignDialog.Show(Host,
            "Ungespeicherte Änderungen in „" + TabTitle.TrimEnd(' ', '•') + "“. Verwerfen?",
            "Änderungen", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No, "Verwerfen") == MessageBoxResult.Yes;
    }
}
