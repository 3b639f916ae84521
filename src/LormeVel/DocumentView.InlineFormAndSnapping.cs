/*
 * Lays PDF form widgets over the rendered pages as editable WPF controls, keeps those controls in
 * step with the shared `_formValues` array, saves the filled values to a new PDF, and snaps
 * drawing points to page edges, the page centre and other marks. `DrawInlineForms` rebuilds every
 * control from `_formWidgets` and `_formFields`, and each control reports user edits through
 * `UpdateFormValue`. `SyncFormControls` pushes the array back into the controls. `SaveInlineForm`
 * snapshots the values and field names, then rewrites a copy on a background thread. For snapping,
 * `SnapPoint` asks `SnapAxis` once per axis, which compares against `SnapTargets`, and stores the
 * resulting guide lines in `_guideX`, `_guideY` and `_snapPage`.
 */
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using LormeVel.Core;
using Microsoft.Win32;

namespace LormeVel;

public partial class DocumentView
{
    /// <summary>
    /// Copies each value from `_formValues` into its control, skipping `source`, the control whose
    /// edit triggered the sync, so its caret and selection stay where the user left them.
    /// `_formSync` stays true for the whole loop and is reset in `finally` even if a setter throws,
    /// so handlers fired by these assignments can tell them apart from user input.
    /// </summary>
    private void SyncFormControls(Control? source = null)
    {
        _formSync = true;
        try
        {
            foreach (var (index, onValue, control) in _formControls)
            {
                if (ReferenceEquals(control, source)) continue;
                string value = _formValues![index];
                switch (control)
                {
                    // Assigns only when the text differs, which avoids a redundant `TextChanged`;
                    // after a replacement the caret moves to the end of the new text.
                    case TextBox text when text.Text != value:
                        text.Text = value;
                        text.CaretIndex = text.Text.Length;
                        break;
                    // `Selector` covers both the `ListBox` and the `ComboBox` built for choice
                    // fields.
                    case Selector select:
                        select.SelectedItem = value;
                        break;
                    // Several radio widgets can share one field index, each with its own
                    // `onValue`, so a toggle is checked only when the field's value equals its own
                    // `onValue`.
                    case ToggleButton toggle:
                        toggle.IsChecked = value == onValue;
                        break;
                }
            }
        }
        finally { _formSync = false; }
    }

    /// <summary>
    /// The `ScrollViewer` named `PART_ContentHost` is where `TextBox` places its editing surface.
    /// It is made non-focusable so keyboard focus lands on the text itself. The border is named so
    /// the focus trigger can recolour it.
    /// </summary>
    private static ControlTemplate PdfTextTemplate()
    {
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.BackgroundProperty, Brushes.AliceBlue);
        border.SetValue(Border.BorderBrushProperty, Brushes.SteelBlue);
        border.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        border.Name = "FieldBorder";
        var host = new FrameworkElementFactory(typeof(ScrollViewer), "PART_ContentHost");
        host.SetValue(UIElement.FocusableProperty, false);
        border.AppendChild(host);
        var template = new ControlTemplate(typeof(TextBox)) { VisualTree = border };
        // The active field frame turns dark when the field gets focus.
        var focus = new Trigger { Property = UIElement.IsKeyboardFocusWithinProperty, Value = true };
        focus.Setters.Add(new Setter(Border.BorderBrushProperty, Brushes.Navy, "FieldBorder"));
        template.Triggers.Add(focus);
        return template;
    }

    private static ControlTemplate PdfToggleTemplate(bool radio)
    {
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.BackgroundProperty, Brushes.AliceBlue);
        border.SetValue(Border.BorderBrushProperty, Brushes.SteelBlue);
        border.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        border.Name = "FieldBorder";
        // WPF limits corner radii to the border's size, so a radius of 100 turns the radio frame
        // round or pill-shaped.
        if (radio) border.SetValue(Border.CornerRadiusProperty, new CornerRadius(100));
        var mark = new FrameworkElementFactory(typeof(TextBlock));
        mark.SetValue(TextBlock.ForegroundProperty, Brushes.Black);
        mark.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
        mark.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        // The mark shows the toggle's `Content`, which `DrawInlineForms` sets to ● or ✓ when
        // checked and to an empty string otherwise.
        mark.SetBinding(TextBlock.TextProperty, new Binding("Content")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent)
        });
        border.AppendChild(mark);
        var template = new ControlTemplate(typeof(ToggleButton)) { VisualTree = border };
        var focus = new Trigger { Property = UIElement.IsKeyboardFocusWithinProperty, Value = true };
        focus.Setters.Add(new Setter(Border.BorderBrushProperty, Brushes.Navy, "FieldBorder"));
        template.Triggers.Add(focus);
        return template;
    }

    private void DrawInlineForms()
    {
        // Old controls and layer children are removed first, so the method can be called again,
        // for example after a zoom change, without duplicates. When no form is loaded the layers
        // are simply left empty.
        _formControls.Clear();
        foreach (var slot in _slots) slot.FormLayer.Children.Clear();
        if (_formFields == null) return;
        // Sorting by page, then Y, then X adds children in reading order, which gives keyboard
        // navigation a top-to-bottom, left-to-right sequence.
        foreach (var widget in _formWidgets.OrderBy(w => w.Page).ThenBy(w => w.Y).ThenBy(w => w.X))
        {
            if (widget.Page < 0 || widget.Page >= _slots.Count) continue;
            var slot = _slots[widget.Page];
            var field = _formFields[widget.FieldIndex];
            int index = widget.FieldIndex;
            // Widget geometry is stored as fractions of the page. For example, a width of 0.25 on
            // an 800-pixel container gives 200 pixels, with at least 1 pixel either way.
            double boxWidth = Math.Max(1, widget.Width * slot.Container.Width);
            double boxHeight = Math.Max(1, widget.Height * slot.Container.Height);
            // 13.333 pixels is 10 points at 96 DPI, scaled by zoom and capped at 66% of the box
            // height, then clamped to 1–144. Example: zoom 1.5 and box height 24 give min(20,
            // 15.84) = 15.84.
            double pointSize = Math.Clamp(
                Math.Min(13.333 * _displayZoom, boxHeight * 0.66), 1, 144);
            Control control;
            // `ListChoice` is tested before `Choice`, so a field carrying both flags becomes a
            // list box.
            if (field.ListChoice)
            {
                var list = new ListBox
                {
                    ItemsSource = field.Options,
                    SelectedItem = _formValues![index],
                    Style = null, MinHeight = 0, MinWidth = 0,
                    Foreground = Brushes.Black,
                    Background = Brushes.AliceBlue,
                    BorderBrush = Brushes.SteelBlue,
                    FontSize = pointSize
                };
                var itemStyle = new Style(typeof(ListBoxItem));
                itemStyle.Setters.Add(new Setter(ForegroundProperty, Brushes.Black));
                itemStyle.Setters.Add(new Setter(BackgroundProperty, Brushes.Transparent));
                var selected = new Trigger { Property = ListBoxItem.IsSelectedProperty, Value = true };
                selected.Setters.Add(new Setter(BackgroundProperty, Brushes.LightSteelBlue));
                itemStyle.Triggers.Add(selected);
                // The replacement item template is a bare border bound to the item's `Background`,
                // so the `IsSelected` trigger's LightSteelBlue becomes the visible selection
                // highlight.
                var itemTemplate = new ControlTemplate(typeof(ListBoxItem));
                var border = new FrameworkElementFactory(typeof(Border));
                border.SetBinding(Border.BackgroundProperty, new Binding("Background")
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent)
                });
                var content = new FrameworkElementFactory(typeof(ContentPresenter));
                border.AppendChild(content);
                itemTemplate.VisualTree = border;
                itemStyle.Setters.Add(new Setter(TemplateProperty, itemTemplate));
                list.ItemContainerStyle = itemStyle;
                list.SelectionChanged += (_, _) =>
                {
                    // Only string selections are written back; a null selection is ignored.
                    if (list.SelectedItem is string value) UpdateFormValue(index, value, list);
                };
                control = list;
            }
            else if (field.Choice)
            {
                var combo = new ComboBox
                {
                    ItemsSource = field.Options, SelectedItem = _formValues![index],
                    MinHeight = 0, MinWidth = 0,
                    Foreground = Brushes.Black,
                    Background = Brushes.AliceBlue,
                    BorderBrush = Brushes.SteelBlue,
                    FontSize = pointSize
                };
                // Local resources under these keys make lookups from inside the combo resolve to
                // the form's fixed light palette.
                foreach (var (key, brush) in new[]
                {
                    ("Ink", Brushes.Black), ("Field", Brushes.AliceBlue),
                    ("Line", Brushes.SteelBlue), ("Panel", Brushes.White),
                    ("Hover", Brushes.LightSteelBlue), ("Selected", Brushes.LightSteelBlue),
                    ("Focus", Brushes.Navy)
                }) combo.Resources[key] = brush;
                combo.SelectionChanged += (_, _) =>
                {
                    if (combo.SelectedItem is string value) UpdateFormValue(index, value, combo);
                };
                control = combo;
            }
            else if (widget.OnValue == null)
            {
                // `Style = null` drops inherited styling so the fixed template and colours apply.
                // Built-in undo is off because undo and redo go through the document history
                // instead. WPF treats a `MaxLength` of 0 as unlimited.
                var box = new TextBox
                {
                    Style = null,
                    Template = PdfTextTemplate(),
                    IsUndoEnabled = false,
                    Text = _formValues![index],
                    AcceptsReturn = field.Multiline,
                    TextWrapping = field.Multiline ? TextWrapping.Wrap : TextWrapping.NoWrap,
                    MaxLength = field.MaxLength,
                    MinWidth = 0, MinHeight = 0,
                    Padding = new Thickness(1, 0, 1, 0), BorderThickness = new Thickness(1),
                    BorderBrush = Brushes.SteelBlue,
                    Background = Brushes.AliceBlue,
                    Foreground = Brushes.Black,
                    CaretBrush = Brushes.Black,
                    SelectionBrush = Brushes.LightSteelBlue,
                    FontSize = pointSize,
                    VerticalContentAlignment = field.Multiline ? VerticalAlignment.Top : VerticalAlignment.Center,
                    VerticalScrollBarVisibility = field.Multiline ? ScrollBarVisibility.Auto : ScrollBarVisibility.Hidden
                };
                // Fires on every text change, including those made by `SyncFormControls`; passing
                // `box` as the source keeps that sync from writing back into this box.
                box.TextChanged += (_, _) => UpdateFormValue(index, box.Text, box);
                // Undo/redo in the field's context menu drive the document edit history.
                var menu = new ContextMenu();
                var undo = new MenuItem { Header = L.T("Rückgängig"), InputGestureText = "Strg+Z" };
                undo.Click += (_, _) => StepEditHistory(false);
                var redo = new MenuItem { Header = L.T("Wiederholen"), InputGestureText = "Strg+Y" };
                redo.Click += (_, _) => StepEditHistory(true);
                menu.Items.Add(undo);
                menu.Items.Add(redo);
                menu.Items.Add(new Separator());
                foreach (var (header, clipboard) in new[]
                {
                    ("Ausschneiden", ApplicationCommands.Cut),
                    ("Kopieren", ApplicationCommands.Copy),
                    ("Einfügen", ApplicationCommands.Paste),
                    ("Alles auswählen", ApplicationCommands.SelectAll)
                })
                    menu.Items.Add(new MenuItem
                        { Header = L.T(header), Command = clipboard, CommandTarget = box });
                // Undo and redo availability is reread each time the menu opens, since the edit
                // history changes between openings.
                menu.Opened += (_, _) =>
                {
                    undo.IsEnabled = CanUndoEdit;
                    redo.IsEnabled = CanRedoEdit;
                };
                box.ContextMenu = menu;
                control = box;
            }
            else
            {
                var toggle = new ToggleButton
                {
                    Style = null,
                    Template = PdfToggleTemplate(widget.Radio), IsChecked = _formValues![index] == widget.OnValue,
                    Content = _formValues![index] == widget.OnValue ? (widget.Radio ? "●" : "✓") : "",
                    Foreground = Brushes.Black,
                    Background = Brushes.AliceBlue,
                    BorderBrush = Brushes.SteelBlue,
                    BorderThickness = new Thickness(1),
                    Padding = new Thickness(0),
                    FontSize = Math.Clamp(Math.Min(boxWidth, boxHeight) * 0.72, 1, 100)
                };
                // Checkboxes write `"/Off"`, the PDF unchecked state name, when cleared; otherwise
                // the widget's own `OnValue` is written.
                toggle.Click += (_, _) =>
                {
                    // Clicking a radio never unchecks it.
                    if (widget.Radio) toggle.IsChecked = true;
                    UpdateFormValue(index, toggle.IsChecked == true ? widget.OnValue! : "/Off", toggle);
                };
                // These handlers keep the glyph correct when `IsChecked` is changed by
                // `SyncFormControls` as well as by a click.
                toggle.Checked += (_, _) => toggle.Content = widget.Radio ? "●" : "✓";
                toggle.Unchecked += (_, _) => toggle.Content = "";
                control = toggle;
            }
            control.Width = boxWidth;
            control.Height = boxHeight;
            control.ToolTip = field.Name;
            AutomationProperties.SetName(control, field.Name);
            // Position uses the same fraction-to-pixel scaling as the size, so controls track the
            // page at any zoom.
            Canvas.SetLeft(control, widget.X * slot.Container.Width);
            Canvas.SetTop(control, widget.Y * slot.Container.Height);
            slot.FormLayer.Children.Add(control);
            // For text and choice widgets `OnValue` is null; `SyncFormControls` reads it only for
            // toggles.
            _formControls.Add((index, widget.OnValue!, control));
        }
    }

    /// <summary>The write-back never edits the open PDF; the filled form is saved as a copy.</summary>
    private async void SaveInlineForm()
    {
        // Returns silently while busy, outside form mode, or with no open file.
        if (_busy || !FormMode || _previewPath == null) return;
        string source = _previewPath;
        // Values and field names are captured before the dialog opens, so edits made meanwhile do
        // not change what is saved or compared.
        string[] values = _formValues!.ToArray();
        string[] expected = _formFields!.Select(f => f.Name).ToArray();
        var dialog = new SaveFileDialog
        {
            Filter = "PDF-Dateien (*.pdf)|*.pdf",
            FileName = Path.GetFileNameWithoutExtension(_projectDisplayName ?? source) + "-ausgefüllt.pdf",
            DefaultExt = ".pdf", AddExtension = true, OverwritePrompt = false
        };
        if (dialog.ShowDialog(Host) != true) return;
        bool saved = false;
        // `_busy` blocks re-entry and is cleared in `finally` whether the save succeeds or fails.
        _busy = true;
        UpdateControls();
        try
        {
            // Refuses to proceed when the source file no longer matches what is displayed.
            if (!SourceUnchanged()) throw new IOException("Quelldatei wurde geändert. Bitte erneut öffnen.");
            // The PDF is reopened and rewritten off the UI thread; `using` disposes the session
            // even when the structure check throws.
            await Task.Run(() =>
            {
                using var rewrite = new PdfFormSession(source);
                // Verified twice: before, against the state shown on screen, and
                // again while rewriting, against the file on disk.
                if (!rewrite.Fields.Select(f => f.Name).SequenceEqual(expected))
                    throw new IOException("Formularstruktur wurde geändert.");
                rewrite.SaveCopy(dialog.FileName, values);
            });
            saved = true;
            // Recording the saved values and the originals lets later code compare the current
            // state with what was last written.
            _savedFormValues = values;
            _savedFormOriginal = _formFields!.Select(f => f.Value).ToArray();
            SetStatus("Formular gespeichert. Verlauf bleibt erhalten. Bitte Darstellung prüfen.");
        }
        catch (Exception ex) { ShowError(ex); }
        finally { _busy = false; UpdateControls(); }
        // The new copy is opened only after a successful save, and only once `_busy` has been
        // cleared and the controls updated.
        if (saved) Host!.OpenFiles(new[] { dialog.FileName }, true);
    }

    // ------------------------------------------------------------------ drawing

    /// <summary>Whether a mark is currently selected.</summary>
    private bool ObjectSelected => _objectIndex >= 0 && _objectIndex < _marks.Count;

    private bool IsDrawingMode => _mode is ReaderMode.Frame or ReaderMode.Arrow or ReaderMode.Check or ReaderMode.Line or ReaderMode.Highlight
        or ReaderMode.Symbol
        || IsFormDrawingMode(_mode);

    /// <summary>
    /// A `_snapPage` of -1 with null guides means no snap guides are shown.
    /// </summary>
    private void ClearSnapGuides()
    {
        _snapPage = -1;
        _guideX = _guideY = null;
    }

    /// <summary>
    /// Snapping follows the user preference, and holding Alt suspends it temporarily.
    /// </summary>
    private static bool SnapEnabled =>
        ((App)Application.Current).Preferences.Snapping && (Keyboard.Modifiers & ModifierKeys.Alt) == 0;

    private static bool ShiftHeld => (Keyboard.Modifiers & ModifierKeys.Shift) != 0;

    /// <summary>
    /// Yields targets in page fractions: both edges, the centre, then the start, end and midpoint
    /// of every other mark on the same page along the chosen axis. `excluded` skips one mark,
    /// typically the one being moved, and -1 skips none.
    /// </summary>
    private IEnumerable<double> SnapTargets(int page, bool x, int excluded)
    {
        yield return 0;
        yield return 0.5;
        yield return 1;
        for (int i = 0; i < _marks.Count; i++)
        {
            var mark = _marks[i];
            if (i == excluded || mark.Page != page) continue;
            double start = x ? mark.X1 : mark.Y1;
            double end = x ? mark.X2 : mark.Y2;
            yield return start;
            yield return end;
            yield return (start + end) / 2;
        }
    }

    /// <summary>
    /// The 7-pixel snap distance is converted to a page fraction; for example, a 700-pixel-wide
    /// container gives 0.01. Each hit shrinks `best`, so the nearest target wins, and with `&lt;=`
    /// a later target of equal distance replaces an earlier one. Example: value 0.495 against
    /// target 0.5 gives offset 0.005 and guide 0.5. Returns (0, null) when snapping is off or
    /// nothing is close enough.
    /// </summary>
    private (double offset, double? guide) SnapAxis(int page, bool x, IEnumerable<double> values, int excluded = -1)
    {
        if (!SnapEnabled) return (0, null);
        var slot = _slots[page];
        double best = 7 / Math.Max(1, x ? slot.Container.Width : slot.Container.Height);
        double offset = 0;
        double? guide = null;
        foreach (var target in SnapTargets(page, x, excluded))
        {
            foreach (var value in values)
            {
                double delta = target - value;
                if (Math.Abs(delta) <= best)
                {
                    best = Math.Abs(delta);
                    offset = delta;
                    guide = target;
                }
            }
        }
        return (offset, guide);
    }

    /// <summary>
    /// Clears earlier guides, then snaps each axis independently and keeps both guides for drawing
    /// on `page`. The result is clamped to 0–1 so a point never leaves the page.
    /// </summary>
    private Point SnapPoint(int page, Point p, int excluded = -1)
    {
        ClearSnapGuides();
        _snapPage = page;
        var snapX = SnapAxis(page, true, new[] { p.X }, excluded);
        var snapY = SnapAxis(page, false, new[] { p.Y }, excluded);
        _guideX = snapX.guide;
        _guideY = snapY.guide;
        return new Point(Math.Clamp(p.X + snapX.offset, 0, 1), Math.Clamp(p.Y + snapY.offset, 0, 1));
    }
}
