/*
 * Handles markup objects on PDF pages in the viewer. It covers Shift-constrained drawing, snapping
 * while moving or resizing, clipboard copy and paste as JSON, the right-click menu, inserting
 * signatures, middle-button auto-scroll, rendering symbols to PNG for export, and hit testing.
 * Markup coordinates are fractions (0..1) of the page container's width and height, and they are
 * converted to pixels wherever angles, distances or aspect ratios must look right on screen.
 * SnapMove combines MoveObject, SnapPoint or SnapAxis and ConstrainPoint, and it records the guide
 * positions in _guideX, _guideY and _snapPage for DrawSnapGuides to paint. Edits call RememberEdit
 * before changing _marks, then RedrawOverlays and UpdateControls.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using LormeVel;
using LormeVel.Core;

namespace LormeVel;

public partial class DocumentView
{
    /// <summary>
    /// Returns p unchanged unless Shift is held. Otherwise it works in pixels so a 45° angle or a
    /// fixed box ratio looks correct on non-square pages. Arrows are turned to the nearest multiple
    /// of 45° at the same length. For example, dx=100 and dy=30 gives about 16.7°, which rounds to
    /// 0°, so the result is dx≈104.4 and dy=0. Other shapes are forced to width/height = ratio.
    /// </summary>
    private Point ConstrainPoint(int page, Point origin, Point p, bool arrow, double ratio = 1)
    {
        if (!ShiftHeld) return p;
        var slot = _slots[page];
        double pw = slot.Container.Width, ph = slot.Container.Height;
        double dx = (p.X - origin.X) * pw, dy = (p.Y - origin.Y) * ph;
        if (arrow)
        {
            double step = Math.PI / 4;
            double angle = Math.Round(Math.Atan2(dy, dx) / step) * step;
            double length = Math.Sqrt(dx * dx + dy * dy);
            dx = Math.Cos(angle) * length;
            dy = Math.Sin(angle) * length;
        }
        else
        {
            // The larger side wins, measured with dy scaled by ratio. With ratio 1, dx=50 and
            // dy=-80, m is 80, so the result is dx=80 and dy=-80, keeping each sign.
            double m = Math.Max(Math.Abs(dx), Math.Abs(dy) * ratio);
            dx = Math.CopySign(m, dx);
            dy = Math.CopySign(m / ratio, dy);
        }
        // s is one shrink factor applied to both axes, so the constrained direction or ratio
        // survives at the page edge. For example, origin.X=0.9 on a 500 px page with dx=100 leaves
        // 50 px of room, so s=0.5 and dy is halved too.
        double s = 1;
        if (dx > 0) s = Math.Min(s, (1 - origin.X) * pw / dx);
        else if (dx < 0) s = Math.Min(s, -origin.X * pw / dx);
        if (dy > 0) s = Math.Min(s, (1 - origin.Y) * ph / dy);
        else if (dy < 0) s = Math.Min(s, -origin.Y * ph / dy);
        return new Point(Math.Clamp(origin.X + dx * s / pw, 0, 1), Math.Clamp(origin.Y + dy * s / ph, 0, 1));
    }

    /// <summary>
    /// Snaps first and then constrains from the start point a. If the constraint moved the snapped
    /// point, the guides would mark a spot the point no longer sits on, so they are cleared.
    /// </summary>
    private Point DrawingEnd(int page, Point a, Point b)
    {
        var snapped = SnapPoint(page, b);
        var p = ConstrainPoint(page, a, snapped, _mode == ReaderMode.Arrow);
        if (p != snapped) ClearSnapGuides();
        return p;
    }

    /// <summary>
    /// part 0 moves the whole object, part 1 drags corner (X1,Y1) and part 2 drags corner (X2,Y2).
    /// Each branch returns a new record and leaves original untouched.
    /// </summary>
    private PdfMarkup SnapMove(PdfMarkup original, Vector delta, int part)
    {
        int page = original.Page;
        var moved = MoveObject(original, delta, part);
        // Signature resizing keeps the aspect ratio of its text. The corner opposite the dragged
        // one stays fixed, and sx and sy give the direction from it to the dragged corner.
        if (part != 0 && original.Kind == MarkupKind.Signature)
        {
            var slot = _slots[page];
            double pw = slot.Container.Width, ph = slot.Container.Height;
            var fixedPoint = part == 1 ? new Point(original.X2, original.Y2) : new Point(original.X1, original.Y1);
            var pointer = part == 1 ? new Point(original.X1, original.Y1) : new Point(original.X2, original.Y2);
            double sx = pointer.X < fixedPoint.X ? -1 : 1;
            double sy = pointer.Y < fixedPoint.Y ? -1 : 1;
            double ratio = SignatureGeometry.Aspect(original.Text);
            var target = pointer + delta;
            // A first pass without guides finds where the aspect-locked corner would land.
            // Snapping that corner sets the guides, and a second pass feeds the guide positions
            // back in as pixel targets.
            double width = SignatureGeometry.ResizeWidth(fixedPoint.X * pw, fixedPoint.Y * ph, sx, sy, target.X * pw, target.Y * ph, pw, ph, ratio, null, null);
            var snapped = new Point(fixedPoint.X + sx * width / pw, fixedPoint.Y + sy * width / ratio / ph);
            var snapTarget = SnapPoint(page, snapped, _objectIndex);
            width = SignatureGeometry.ResizeWidth(fixedPoint.X * pw, fixedPoint.Y * ph, sx, sy, target.X * pw, target.Y * ph, pw, ph, ratio, _guideX is not null ? snapTarget.X * pw : null, _guideY is not null ? snapTarget.Y * ph : null);
            var resized = new Point(Math.Clamp(fixedPoint.X + sx * width / pw, 0, 1), Math.Clamp(fixedPoint.Y + sy * width / ratio / ph, 0, 1));
            // A guide is dropped when the final corner is not within 1e-8 of it, because aspect
            // locking or clamping pulled the corner off the line.
            if (_guideX is { } guideUsed && Math.Abs(resized.X - guideUsed) > 0.00000001) _guideX = null;
            if (_guideY is { } guideUsedY && Math.Abs(resized.Y - guideUsedY) > 0.00000001) _guideY = null;
            return part == 1 ? original with { X1 = resized.X, Y1 = resized.Y } : original with { X2 = resized.X, Y2 = resized.Y };
        }
        if (part == 0)
        {
            ClearSnapGuides();
            _snapPage = page;
            // Each axis tries both edges and the centre as snap candidates. The returned offset is
            // applied through MoveObject, which may shorten it at the page border.
            var snapX = SnapAxis(page, true, [moved.X1, moved.X2, (moved.X1 + moved.X2) / 2], _objectIndex);
            var snapY = SnapAxis(page, false, [moved.Y1, moved.Y2, (moved.Y1 + moved.Y2) / 2], _objectIndex);
            var result = MoveObject(moved, new Vector(snapX.offset, snapY.offset), 0);
            // A guide is recorded only if the full snap offset survived MoveObject's clamping, so
            // a guide is never shown for a snap that did not happen.
            if (Math.Abs(result.X1 - moved.X1 - snapX.offset) < 0.00000001) _guideX = snapX.guide;
            if (Math.Abs(result.Y1 - moved.Y1 - snapY.offset) < 0.00000001) _guideY = snapY.guide;
            return result;
        }
        var point = part == 1 ? new Point(moved.X1, moved.Y1) : new Point(moved.X2, moved.Y2);
        var anchor = part == 1 ? new Point(moved.X2, moved.Y2) : new Point(moved.X1, moved.Y1);
        var snap = SnapPoint(page, point, _objectIndex);
        var pageSlot = _slots[page];
        // The Shift ratio is the original object's pixel width/height. The 1e-3 floor keeps a
        // zero-width or zero-height object from dividing by zero.
        double pageAspect = Math.Max(1e-3, Math.Abs(original.X2 - original.X1) * pageSlot.Container.Width)
                          / Math.Max(1e-3, Math.Abs(original.Y2 - original.Y1) * pageSlot.Container.Height);
        var constrained = ConstrainPoint(page, anchor, snap, moved.Kind == MarkupKind.Arrow, pageAspect);
        if (constrained != snap) ClearSnapGuides();
        return part == 1 ? moved with { X1 = constrained.X, Y1 = constrained.Y } : moved with { X2 = constrained.X, Y2 = constrained.Y };
    }

    /// <summary>
    /// Paints guides only during a gesture and for a valid snap page. Each guide is a dashed line
    /// spanning the full page height (X guide) or width (Y guide). The lines are not hit-testable,
    /// so they never intercept the mouse.
    /// </summary>
    private void DrawSnapGuides()
    {
        if (!_gesture || _snapPage < 0 || _snapPage >= _slots.Count) return;
        var slot = _slots[_snapPage];
        void Line(double x1, double y1, double x2, double y2)
        {
            slot.Overlay.Children.Add(new Line
            {
                X1 = x1, Y1 = y1, X2 = x2, Y2 = y2,
                Stroke = Brushes.DeepPink, StrokeThickness = 1,
                StrokeDashArray = [4, 3], IsHitTestVisible = false
            });
        }

        double pageWidth = slot.Container.Width, pageHeight = slot.Container.Height;
        if (_guideX is { } gx)
            Line(gx * pageWidth, 0, gx * pageWidth, pageHeight);
        if (_guideY is { } gy)
            Line(0, gy * pageHeight, pageWidth, gy * pageHeight);
    }

    /// <summary>
    /// Returns false when nothing is selected or the clipboard write fails, so Cut removes the
    /// object only after a successful copy. SymbolImage is stripped from the JSON, and
    /// PrepareForExport can rebuild it from the symbol's text. Passing true to SetDataObject keeps
    /// the data on the clipboard after the application exits.
    /// </summary>
    private bool CopyObject()
    {
        if (!ObjectSelected) return false;
        try
        {
            var data = new DataObject();
            data.SetData(ObjectClipboardFormat, System.Text.Json.JsonSerializer.Serialize(_marks[_objectIndex] with { SymbolImage = null }));
            Clipboard.SetDataObject(data, true);
            SetStatus(L.T("Objekt kopiert."));
            return true;
        }
        catch (Exception ex) { ShowError(ex); return false; }
    }

    private void CopyCurrent()
    {
        if (ObjectSelected) CopyObject();
        else CopyText_Click(this, new RoutedEventArgs());
    }

    private void PasteObject(int page, Point? point = null)
    {
        // Pasting is ignored while busy, while layout is pending, outside the Select tool, or for
        // an invalid page.
        if (_busy || _layoutPending || _tool != Tool.Select || page < 0 || page >= _slots.Count) return;
        try
        {
            if (!Clipboard.ContainsData(ObjectClipboardFormat)) return;
            // Non-string data and JSON over 1,500,000 characters are ignored silently. Only a
            // failed deserialisation or failed validation reaches ShowError.
            if (Clipboard.GetData(ObjectClipboardFormat) is not string json || json.Length > 1_500_000) return;
            var m = System.Text.Json.JsonSerializer.Deserialize<PdfMarkup>(json) ?? throw new InvalidOperationException("Ungültiges Objekt.");
            EditableProject.ValidateMarkup(m);
            if (PdfFormDesigner.IsField(m.Kind))
            {
                if (!CanDesignForms) throw new NotSupportedException("Formularerstellung gehört zu Pro.");
                if (_rotations.ContainsKey(page)) throw new NotSupportedException("Formularfelder auf gedrehten Seiten noch nicht verfügbar.");
                PdfMarkupService.CheckEditablePage(_previewPath, page);
                if (m.Kind == MarkupKind.FormRadio)
                {
                    // Radio buttons are grouped by Text. FormOption gets _2, _3 and so on until it
                    // is unique in the group, and the copy is unselected if the group already has
                    // a selected button.
                    string value = m.FormOption; int n = 2;
                    while (_marks.Any(f => f.Kind == MarkupKind.FormRadio && f.Text == m.Text && f.FormOption == m.FormOption)) m = m with { FormOption = value + "_" + n++ };
                    if (_marks.Any(f => f.Kind == MarkupKind.FormRadio && f.Text == m.Text && f.FormSelected)) m = m with { FormSelected = false };
                }
                else { string stem = m.Text; int n = 2; while (_marks.Any(f => PdfFormDesigner.IsField(f.Kind) && f.Text == m.Text)) m = m with { Text = stem + "_" + n++ }; }
                PdfFormDesigner.Validate(m);
            }
            var slot = _slots[page];
            // Refits the signature box in this page's pixel size to the aspect of its text, since
            // the target page's proportions may differ from the source page's.
            if (m.Kind == MarkupKind.Signature)
            {
                var fitted = SignatureGeometry.Fit(
                    Math.Min(m.X1, m.X2) * slot.Container.Width,
                    Math.Min(m.Y1, m.Y2) * slot.Container.Height,
                    Math.Abs(m.X2 - m.X1) * slot.Container.Width,
                    Math.Abs(m.Y2 - m.Y1) * slot.Container.Height,
                    SignatureGeometry.Aspect(m.Text));
                m = m with
                {
                    X1 = fitted.X / slot.Container.Width,
                    Y1 = fitted.Y / slot.Container.Height,
                    X2 = (fitted.X + fitted.Width) / slot.Container.Width,
                    Y2 = (fitted.Y + fitted.Height) / slot.Container.Height
                };
            }
            // With a click point, the box's top-left corner moves to that point. Without one, the
            // copy is offset 12 px right and down, which is 0.02 on a 600 px wide page. MoveObject
            // then clamps the move so the box stays on the page.
            var delta = point is { } p
                ? new Vector(p.X - Math.Min(m.X1, m.X2), p.Y - Math.Min(m.Y1, m.Y2))
                : new Vector(12 / slot.Container.Width, 12 / slot.Container.Height);
            m = MoveObject(m with { Page = page }, delta, 0);
            // The pasted object is last in _marks, so it is selected by index Count-1.
            RememberEdit(); _marks.Add(m); _mode = ReaderMode.Object; ClearSelection(); _objectIndex = _marks.Count - 1; _pageIndex = page;
            RedrawOverlays(); UpdateControls(); SetStatus(L.T("Objekt eingefügt."));
        }
        catch (Exception ex) { ShowError(ex); }
    }

    private void Viewer_ContextMenu(object sender, MouseButtonEventArgs e)
    {
        // A right-click selects the object under the pointer, or clears the object selection. Text
        // selection is kept only when it is on the clicked page. The menu's enabled states are
        // then computed from that new selection.
        if (FormMode || _busy || _layoutPending || _tool != Tool.Select) return;
        int page = HitPage(e);
        if (page < 0) return;
        var p = Normalized(e.GetPosition(_slots[page].Container), _slots[page]);
        PreviewScroll.Focus();
        var (hit, _) = HitObject(page, p);
        _pageIndex = page;
        if (hit >= 0)
        {
            _mode = ReaderMode.Object;
            ClearSelection();
            _objectIndex = hit;
            RedrawOverlays();
            UpdateControls();
        }
        else
        {
            _objectIndex = -1;
            if (_selectedPage != page) ClearSelection();
            RedrawOverlays();
            UpdateControls();
        }
        var menu = new ContextMenu
        {
            Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint,
            PlacementTarget = PreviewScroll
        };
        bool canPaste = false;
        // Clipboard access can throw while another process holds the clipboard. Paste then just
        // stays disabled instead of the menu failing to open.
        try { canPaste = Clipboard.ContainsData(ObjectClipboardFormat); } catch { }
        Item(L.T("Rückgängig"), "Strg+Z", CanUndoEdit, () => UndoEdit_Click(this, new RoutedEventArgs()));
        Item(L.T("Wiederholen"), "Strg+Y", CanRedoEdit, () => RedoEdit_Click(this, new RoutedEventArgs()));
        menu.Items.Add(new Separator());
        Item(L.T("Kopieren"), "Strg+C", ObjectSelected || _selectedText.Length > 0, CopyCurrent);
        Item(L.T("Ausschneiden"), "Strg+X", ObjectSelected, () =>
        {
            // Removes the object only when the copy succeeded, after RememberEdit so the cut can
            // be undone.
            if (CopyObject()) { RememberEdit(); _marks.RemoveAt(_objectIndex); ClearSelection(); _objectIndex = -1; RedrawOverlays(); UpdateControls(); }
        });
        // Pastes at the normalized click position p captured above.
        Item(L.T("Einfügen"), "Strg+V", canPaste, () => PasteObject(page, p));
        menu.Items.Add(new Separator());
        Item(L.T("Text bearbeiten"), "", ObjectSelected && _marks[_objectIndex].Kind == MarkupKind.Text, EditSelected);
        Item(L.T("PDF-Text optisch ersetzen …"), "", CanReplaceSelectedText(page), ReplaceSelectedText);
        Item(L.T("Eigenschaften"), "", ObjectSelected, EditSelected);
        Item(L.T("Löschen"), "Entf", ObjectSelected, DeleteSelected);
        menu.Items.Add(new Separator());
        Item(L.T("Seite nach links drehen"), "", true, () => RotateCurrent(-1));
        Item(L.T("Seite nach rechts drehen"), "", true, () => RotateCurrent(1));
        menu.IsOpen = true;
        e.Handled = true;

        // Disabled items are still added, so the menu layout stays the same.
        void Item(string text, string gesture, bool enabled, Action action)
        {
            var item = new MenuItem { Header = text, InputGestureText = gesture, IsEnabled = enabled };
            item.Click += (_, _) => action();
            menu.Items.Add(item);
        }
    }

    /// <summary>
    /// Inserts a signature centred in the visible part of the current page. The default width is
    /// 28% of the page width, and the height follows from the text's aspect in pixels. For example,
    /// aspect 2 on a 600×800 page gives height .28·600/(2·800)=0.105. A height over 30% is capped
    /// there, with the width shrunk by the same factor.
    /// </summary>
    private void Signature_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || _tool != Tool.Select || _layoutPending || _previewPath is null || _pageIndex < 0 || _pageIndex >= _slots.Count) return;
        try
        {
            string? text = SignatureDialog.Show(Host, ((App)Application.Current).IsPro, true);
            if (text is null) return;
            var slot = _slots[_pageIndex];
            double aspect = SignatureGeometry.Aspect(text);
            double width = .28;
            double height = width * slot.Container.Width / (aspect * slot.Container.Height);
            if (height > .3) { width *= .3 / height; height = .3; }
            var center = PreviewScroll.TranslatePoint(
                new Point(PreviewScroll.ActualWidth / 2, PreviewScroll.ActualHeight / 2), slot.Container);
            // Clamping the top-left corner to [0, 1−size] keeps the whole box on the page even
            // when the viewport centre is near an edge.
            double left = Math.Clamp(center.X / slot.Container.Width - width / 2, 0, 1 - width);
            double top = Math.Clamp(center.Y / slot.Container.Height - height / 2, 0, 1 - height);
            var signature = new PdfMarkup(_pageIndex, MarkupKind.Signature, left, top,
                left + width, top + height, text, 12, "Arial", false, false, null, null, 0xFF162747,
                null, null, default, "", "Option1", false, false, false, null, "");
            RememberEdit(); _marks.Add(signature); _objectIndex = _marks.Count - 1;
            _mode = ReaderMode.Object; ClearSelection(); RedrawOverlays(); UpdateControls();
            SetStatus(L.T("Unterschrift eingefügt – verschieben oder skalieren."));
        }
        catch (Exception ex) { ShowError(ex); }
    }

    /// <summary>
    /// Middle-button auto-scroll hooks the mouse events and starts the timer. Each tick scrolls by
    /// an eased distance between the pointer and the press origin. Auto-scroll stops if the view
    /// becomes busy, inactive, closed or hidden.
    /// </summary>
    private void InitializeAutoScroll()
    {
        PreviewScroll.PreviewMouseDown += AutoScrollDown;
        PreviewScroll.PreviewMouseUp += AutoScrollUp;
        _autoScrollTimer.Tick += (_, _) =>
        {
            if (!_autoScrolling || !_active || _closed || _busy || !Host.IsActive || !PreviewScroll.IsVisible)
            { StopAutoScroll(); return; }
            // Polling the button catches a release AutoScrollUp did not handle. A hold longer than
            // 250 ms ends scrolling on release, while a quick click leaves it running until the
            // next press.
            if (_autoPressed && Mouse.MiddleButton == MouseButtonState.Released)
            {
                _autoPressed = false;
                if ((DateTime.UtcNow - _autoStart).TotalMilliseconds > 250) { StopAutoScroll(); return; }
            }
            Vector d = Mouse.GetPosition(PreviewScroll) - _autoOrigin;
            double dx = EaseDrag(d.X), dy = EaseDrag(d.Y);
            if (Math.Abs(dx) > 0) PreviewScroll.ScrollToHorizontalOffset(
                PreviewScroll.HorizontalOffset + dx);
            if (Math.Abs(dy) > 0) PreviewScroll.ScrollToVerticalOffset(
                PreviewScroll.VerticalOffset + dy);
        };
    }

    private void AutoScrollDown(object sender, MouseButtonEventArgs e)
    {
        // Any mouse press while auto-scrolling stops it and is swallowed, so that click does
        // nothing else.
        if (_autoScrolling) { StopAutoScroll(); e.Handled = true; return; }
        if (e.ChangedButton != MouseButton.Middle || _busy || _gesture ||
            _panning || _pageCount == 0 || !PreviewPages.IsMouseOver) return;
        _autoOrigin = e.GetPosition(PreviewScroll);
        _autoStart = DateTime.UtcNow;
        _autoPressed = true;
        _autoScrolling = true;
        PreviewScroll.Focus();
        PreviewPages.Cursor = System.Windows.Input.Cursors.ScrollAll;
        _autoScrollTimer.Start();
        e.Handled = true;
    }

    private void AutoScrollUp(object sender, MouseButtonEventArgs e)
    {
        if (!_autoScrolling || e.ChangedButton != MouseButton.Middle || !_autoPressed) return;
        _autoPressed = false;
        if ((DateTime.UtcNow - _autoStart).TotalMilliseconds > 250) StopAutoScroll();
        e.Handled = true;
    }

    private void StopAutoScroll()
    {
        // Safe to call repeatedly. Controls are refreshed only when the view is ready and not
        // closed.
        if (!_autoScrolling) return;
        _autoScrolling = false; _autoPressed = false;
        _autoScrollTimer.Stop();
        if (_ready && !_closed) UpdateEditingControls();
    }

    /// <summary>
    /// Unpacks a 0xAARRGGBB value. For example, 0x80FF0000 gives A=128, R=255, G=0, B=0.
    /// </summary>
    private static System.Windows.Media.SolidColorBrush ArgbBrush(uint a) =>
        new(System.Windows.Media.Color.FromArgb((byte)(a >> 24), (byte)(a >> 16), (byte)(a >> 8), (byte)a));

    private static TextBlock SymbolVisual(PdfMarkup m) => new()
    {
        Text = m.Text,
        FontFamily = new FontFamily(InstalledFontResolver.PreviewFamily(m.FontFamily).Source + ", Segoe UI Symbol, Segoe UI Emoji"),
        FontSize = 100,
        Foreground = ArgbBrush(m.Ink),
        FontWeight = m.Bold ? FontWeights.Bold : FontWeights.Normal
    };

    /// <summary>
    /// Only symbols change. The glyph is measured, scaled so its longer side reaches 1200 px but
    /// never more than 4×, rendered at 96 DPI and stored as PNG bytes. For example, a 150×120 glyph
    /// gives 1200/150=8, capped to 4, so the image is 600×480.
    /// </summary>
    private static PdfMarkup PrepareForExport(PdfMarkup m)
    {
        if (m.Kind != MarkupKind.Symbol) return m;
        var text = SymbolVisual(m);
        text.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var size = text.DesiredSize;
        if (size.Width <= 0 || size.Height <= 0) throw new InvalidDataException("Ungültiges Symbol.");
        double scale = Math.Min(4, 1200 / Math.Max(size.Width, size.Height));
        var viewbox = new Viewbox { Child = text, Width = Math.Max(1, Math.Ceiling(size.Width * scale)), Height = Math.Max(1, Math.Ceiling(size.Height * scale)) };
        viewbox.Measure(new Size(viewbox.Width, viewbox.Height));
        viewbox.Arrange(new Rect(0, 0, viewbox.Width, viewbox.Height));
        viewbox.UpdateLayout();
        var render = new System.Windows.Media.Imaging.RenderTargetBitmap((int)viewbox.Width, (int)viewbox.Height, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        render.Render(viewbox);
        var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder(); encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(render));
        using var output = new MemoryStream(); encoder.Save(output); return m with { SymbolImage = output.ToArray() };
    }

    /// <summary>
    /// Walks _marks from last to first so the topmost object wins. Returns (index, part) with part
    /// as in MoveObject, or (-1, 0) on a miss.
    /// </summary>
    private (int Index, int Part) HitObject(int page, Point p)
    {
        var slot = _slots[page];
        Point Px(Point a) => new(a.X * slot.Container.Width, a.Y * slot.Container.Height);
        var target = Px(p);
        for (int i = _marks.Count - 1; i >= 0; i--)
        {
            var m = _marks[i];
            if (m.Page != page) continue;
            var a = Px(new Point(m.X1, m.Y1)); var b = Px(new Point(m.X2, m.Y2));
            if (m.Kind == MarkupKind.Arrow)
            {
                // Arrow endpoints within 12 px take priority. Otherwise the pointer is projected
                // onto the shaft, clamped to the segment, and must lie within 8 px of it.
                if ((target - a).Length <= 12) return (i, 1);
                if ((target - b).Length <= 12) return (i, 2);
                var v = b - a; double den = v.LengthSquared;
                // For a=(0,0), b=(100,0) and target=(50,5), t is 0.5 and the distance is 5, so the
                // shaft is hit. A zero-length arrow uses t=0.
                double t = den == 0 ? 0 : Math.Clamp(Vector.Multiply(target - a, v) / den, 0, 1);
                if ((target - (a + t * v)).Length <= 8) return (i, 0);
                continue;
            }
            // Corner handles exist only on the selected object, so other objects can be grabbed
            // only as a whole.
            if (i == _objectIndex)
            {
                if ((target - a).Length <= 10) return (i, 1);
                if ((target - b).Length <= 10) return (i, 2);
            }
            // Rect(a, b) normalizes corner order, and the 4 px inflation makes thin objects easier
            // to hit.
            var rect = new Rect(a, b);
            rect.Inflate(4, 4);
            if (rect.Contains(target)) return (i, 0);
        }
        return (-1, 0);
    }

    /// <summary>
    /// Corner parts move one point, clamped per coordinate. A whole-object move clamps the delta so
    /// the bounding box stays in [0,1] at the same size. For example, X1=0.8, X2=0.95 and d.X=0.1
    /// gives dx=0.05.
    /// </summary>
    private static PdfMarkup MoveObject(PdfMarkup m, Vector d, int part)
    {
        if (part == 1) return m with { X1 = Math.Clamp(m.X1 + d.X, 0, 1), Y1 = Math.Clamp(m.Y1 + d.Y, 0, 1) };
        if (part == 2) return m with { X2 = Math.Clamp(m.X2 + d.X, 0, 1), Y2 = Math.Clamp(m.Y2 + d.Y, 0, 1) };
        double dx = Math.Clamp(d.X, -Math.Min(m.X1, m.X2), 1 - Math.Max(m.X1, m.X2));
        double dy = Math.Clamp(d.Y, -Math.Min(m.Y1, m.Y2), 1 - Math.Max(m.Y1, m.Y2));
        return m with { X1 = m.X1 + dx, X2 = m.X2 + dx, Y1 = m.Y1 + dy, Y2 = m.Y2 + dy };
    }
}
