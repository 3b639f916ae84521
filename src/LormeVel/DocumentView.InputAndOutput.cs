/*
 * Handles keyboard, wheel and mouse input for the document reader, and runs its export, print,
 * language-restart and close operations. The key and mouse handlers check state in a fixed order:
 * an active edit gesture first, then auto-scroll, then form mode, busy state and focus, and only
 * then shortcuts and mode switches. Dragging pans the view by capturing the mouse on the scroll
 * viewer and scrolling relative to where the drag started. Export and print set the shared _busy
 * flag and show an indeterminate progress bar, and reset both in finally, so the guarded handlers
 * ignore input meanwhile. Closing marks the view closed, stops timers, bumps request counters and
 * disposes the preview only if its gate is free at once.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using LormeVel.Core;

namespace LormeVel;

public partial class DocumentView : UserControl
{
    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        // While an edit gesture runs, every key is swallowed and only Escape does anything, which
        // is cancelling the gesture.
        if (_gesture)
        {
            if (e.Key == Key.Escape) CancelEditGesture();
            e.Handled = true;
            return;
        }
        if (e.Key == Key.Escape && _autoScrolling)
        {
            StopAutoScroll();
            e.Handled = true;
            return;
        }
        // Undo and redo shortcuts are checked before form mode and focus, so they work there too;
        // when the helper reports the key handled, nothing else runs.
        if (HandleHistoryShortcut(e)) return;
        // In form mode only Ctrl+S (project) and Ctrl+Shift+S (inline form) are handled; other
        // keys return without setting Handled, so form fields still receive typing.
        if (FormMode)
        {
            if (!_busy && Keyboard.Modifiers.HasFlag(ModifierKeys.Control) && e.Key == Key.S)
            {
                if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)) SaveInlineForm(); else SaveProject_Click(sender, e);
                e.Handled = true;
            }
            return;
        }
        // Keys typed into a text box or list item are left to that control, so Ctrl+C or Delete
        // there never act on the document.
        if (_busy || Keyboard.FocusedElement is TextBox or ListBoxItem) return;
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            if (e.Key == Key.C && (ObjectSelected || _selectedText?.Length > 0))
            {
                CopyCurrent();
                e.Handled = true;
                return;
            }
            if (e.Key == Key.V && _tool == Tool.Select && _pageCount > 0)
            {
                PasteObject(_pageIndex);
                e.Handled = true;
                return;
            }
            if (e.Key == Key.X && ObjectSelected)
            {
                // The selection is deleted only when copying succeeded, so a failed copy never
                // loses the object; the key counts as handled either way.
                if (CopyObject()) DeleteSelected();
                e.Handled = true;
                return;
            }
            // Ctrl+S saves only when there is something to save: edits, dirty state, undo or redo
            // history, or an existing project path.
            if (e.Key == Key.S && (HasEdits || EditsDirty || FormDirty || _history.CanUndo || _history.CanRedo || _projectFilePath != null))
            {
                if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)) SaveEdit_Click(sender, e); else SaveProject_Click(sender, e);
                e.Handled = true;
                return;
            }
        }
        if (_mode == ReaderMode.Object && e.Key == Key.Delete)
        {
            DeleteSelected();
            e.Handled = true;
            return;
        }
        if (_mode == ReaderMode.Object && e.Key == Key.Enter)
        {
            EditSelected();
            e.Handled = true;
            return;
        }
        // Unmodified V and H switch to select and pan mode; requiring no modifiers keeps a Ctrl+V
        // that fell through the paste check from changing the mode.
        if (Keyboard.Modifiers == ModifierKeys.None && _pageCount > 0 && e.Key == Key.V)
        {
            SetMode(ReaderMode.Select);
            e.Handled = true;
            return;
        }
        if (Keyboard.Modifiers == ModifierKeys.None && _pageCount > 0 && e.Key == Key.H)
        {
            SetMode(ReaderMode.Pan);
            e.Handled = true;
            return;
        }
        // Escape steps back one level: with another tool active it first returns to the Select
        // tool, and once in Select it resets the reader mode.
        if (e.Key == Key.Escape && _tool == Tool.Select) { SetMode(ReaderMode.Select); e.Handled = true; return; }
        if (e.Key == Key.Escape && _tool != Tool.Select) { SetTool(Tool.Select); e.Handled = true; return; }
        if (_pageCount > 0 && e.Key == Key.PageDown) { GoPage(_pageIndex + 1); e.Handled = true; }
        else if (_pageCount > 0 && e.Key == Key.PageUp) { GoPage(_pageIndex - 1); e.Handled = true; }
    }

    private void Viewer_MouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Any wheel turn stops auto-scroll, even when no pages are loaded.
        if (_autoScrolling) StopAutoScroll();
        if (_pageCount == 0) return;
        // Ctrl+wheel is swallowed during a gesture so the zoom can't change under it; a plain
        // wheel still scrolls.
        if (_gesture && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            e.Handled = true;
            return;
        }
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            // The factors are reciprocals (1.25 × 0.8 = 1), so one notch up then one down returns
            // to the same zoom.
            ChangeZoom(e.Delta > 0 ? 1.25 : 0.8);
            e.Handled = true;
        }
    }

    private void Viewer_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (FormMode || _autoScrolling || _pageCount == 0 || _busy || ! PreviewPages.IsMouseOver) return;
        // An edit gesture gets the first claim on the click; panning starts only in Pan mode.
        if (BeginEditGesture(e)) return;
        if (_mode != ReaderMode.Pan) return;
        // Clicking on a page makes it the current page before panning; a click between pages
        // (negative result) keeps the current index.
        int page = HitPage(e);
        if (page >= 0)
        {
            PreviewScroll.Focus();
            _pageIndex = page;
            UpdateControls();
        }
        // The start point and offsets are kept so MouseMove can compute offsets from the total
        // drag distance instead of adding up small steps.
        _panStart = e.GetPosition(PreviewScroll);
        _panX = PreviewScroll.HorizontalOffset;
        _panY = PreviewScroll.VerticalOffset;
        // _panning is true only if capture succeeded; without capture, moves are ignored and the
        // cursor is unchanged.
        _panning = PreviewScroll.CaptureMouse();
        if (_panning)
        {
            PreviewPages.Cursor = Cursors.SizeAll;
            e.Handled = true;
        }
    }

    private void Viewer_MouseMove(object sender, MouseEventArgs e)
    {
        if (MoveEditGesture(e)) return;
        if (! _panning) return;
        Point position = e.GetPosition(PreviewScroll);
        // Dragging 50 px right from offset 200 scrolls to 150, so the content follows the pointer.
        PreviewScroll.ScrollToHorizontalOffset(_panX - (position.X - _panStart.X));
        PreviewScroll.ScrollToVerticalOffset(_panY - (position.Y - _panStart.Y));
        e.Handled = true;
    }

    private void Viewer_MouseUp(object sender, MouseButtonEventArgs e)
    {
        if (_gesture)
        {
            EndEditGesture(e);
            return;
        }
        if (! _panning) return;
        // _panning is not reset here; Viewer_LostCapture clears it.
        PreviewScroll.ReleaseMouseCapture();
        e.Handled = true;
    }

    private void Viewer_LostCapture(object sender, MouseEventArgs e)
    {
        // Clears pan state and cancels any gesture, so a capture lost mid-drag leaves no
        // half-finished gesture behind.
        _panning = false;
        if (_gesture) CancelEditGesture();
        UpdateEditingControls();
    }

    private void ShowError(Exception ex)
    {
        SetStatus(ex.Message);
        DesignDialog.Show(Host, ex.Message, "lormeVel", MessageBoxButton.OK, MessageBoxImage.Error,
            MessageBoxResult.OK, "Statisch exportieren");
    }

    private async void Extract_Click(object sender, RoutedEventArgs e) => await ExportAsync(false);
    private async void Separate_Click(object sender, RoutedEventArgs e) => await ExportAsync(true);

    /// <summary>
    /// With separate, every page goes into its own file in a chosen folder; otherwise the parsed
    /// page selection goes into one file picked in a save dialog.
    /// </summary>
    private async Task ExportAsync(bool separate)
    {
        if (_busy || _previewPath == null || _pageCount == 0) return;
        // The path is copied before any await so a later change of _previewPath can't redirect the
        // running export.
        string source = _previewPath;
        string[]? exported = null;
        try
        {
            string output = NormalizeOutputName(SplitName.Text) ?? throw new ArgumentException("Ungültiger Ausgabename.");
            // For separate export the indices are 1..pageCount, e.g. 3 pages give [1, 2, 3];
            // ExportAll only receives their count.
            int[] indices = separate ? Enumerable.Range(1, _pageCount).ToArray() : PageSelectionParser.Parse(PageSelection.Text, _pageCount);
            string destination;
            if (separate)
            {
                var folder = new Microsoft.Win32.OpenFolderDialog { Title = "Zielordner auswählen", InitialDirectory = Path.GetDirectoryName(source)! };
                if (folder.ShowDialog(Host) != true) return;
                destination = Path.Combine(folder.FolderName, output);
            }
            else
            {
                var save = new Microsoft.Win32.SaveFileDialog
                {
                    FileName = output,
                    InitialDirectory = Path.GetDirectoryName(source)!,
                    Filter = "PDF-Dateien (*.pdf)|*.pdf",
                    DefaultExt = ".pdf",
                    AddExtension = true,
                    OverwritePrompt = false
                };
                if (save.ShowDialog(Host) != true) return;
                destination = save.FileName;
            }
            // _busy is set only after the dialogs, so cancelling a dialog returns without showing
            // progress; finally still resets the controls.
            _busy = true; UpdateControls(); MergeProgressBar.Visibility = Visibility.Visible; MergeProgressBar.IsIndeterminate = true;
            SetStatus(L.T("PDF wird exportiert …"));
            var service = new PdfExportService();
            string[] results;
            try
            {
                // The export runs off the UI thread; the single-file result is wrapped in a
                // one-element array so both paths yield string[].
                results = await Task.Run(() => separate
                    ? service.ExportAll(source, destination, indices.Length)
                    : [service.Export(source, destination, indices)]);
            }
            catch (Exception ex) when (ex is PdfInteractiveFormException or { InnerException: PdfInteractiveFormException })
            {
                // Fallback for an interactive-form error, thrown directly or as an inner
                // exception; if the static page count is 0, the original exception is rethrown to
                // ShowError.
                int pageCount = await Task.Run(() => PdfFormGuard.StaticPageCount(source));
                if (pageCount == 0) throw;
                if (DesignDialog.Show(Host,
                        "Dieses PDF enthält Formular- oder Signaturfelder.\n\n" +
                        "Als statische Bild-PDF exportieren? Es wird nur die sichtbare Darstellung übernommen. " +
                        "Textsuche, bearbeitbare Felder und digitale Signaturen gehen verloren. " +
                        "Bitte prüfe anschließend die sichtbaren Formularwerte und Unterschriften. " +
                        "Das Original bleibt unverändert.",
                        "Statischer PDF-Export", MessageBoxButton.YesNo, MessageBoxImage.Warning,
                        MessageBoxResult.No, "Statisch exportieren") != MessageBoxResult.Yes)
                {
                    SetStatus(L.T("Export abgebrochen.")); return;
                }
                // The static export reports each page number to the status bar.
                results = await PdfStaticExportService.ExportAsync(source, destination, indices, _pageCount, separate,
                    n => SetStatus($"Statischer Export: Seite {n} …"));
            }
            SetStatus($"{results.Length} PDF-Datei(en) gespeichert.");
            exported = results;
        }
        catch (Exception ex) { ShowError(ex); }
        finally { _busy = false; MergeProgressBar.IsIndeterminate = false; MergeProgressBar.Visibility = Visibility.Collapsed; UpdateControls(); }
        // Results are opened after finally, so the busy state is already cleared and the controls
        // updated.
        if (exported != null) Host.OpenExportResults(exported);
    }

    internal void PrintCurrent() => Print_Click(this, new RoutedEventArgs());

    internal void FocusReader()
    {
        if (_previewPath == null) OpenButton.Focus();
        else PreviewScroll.Focus();
    }

    private void Print_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        => e.CanExecute = ! _busy && ! HasEdits && _pageCount > 0;

    private void Print_Executed(object sender, ExecutedRoutedEventArgs e) => Print_Click(sender, e);

    private async void Print_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || HasEdits || _pageCount == 0 || _previewPath == null) return;
        string source = _previewPath;
        int pageCount = _pageCount;
        // The dialog is preset to the full range 1..pageCount; the preview dialog decides the
        // first and last page actually printed.
        var settings = new System.Windows.Controls.PrintDialog
        {
            MinPage = 1, MaxPage = (uint)pageCount,
            UserPageRangeEnabled = true, PageRange = new System.Windows.Controls.PageRange(1, pageCount)
        };
        try
        {
            using var preview = new PrintPreviewDialog(Host, source, pageCount, settings);
            if (preview.ShowDialog() != true) return;
            int first = preview.FirstPage;
            int last = preview.LastPage;
            _busy = true; UpdateControls();
            SetStatus(L.T("Druck wird vorbereitet …"));
            MergeProgressBar.Visibility = Visibility.Visible;
            MergeProgressBar.IsIndeterminate = true;
            // Progress shows as "page / last", e.g. "Druck: Seite 3 / 10".
            await PdfPrintService.PrintAsync(source, settings, first, last,
                p => SetStatus($"Druck: Seite {p} / {last}"));
            SetStatus(L.T("Druckauftrag übergeben."));
        }
        catch (Exception ex) { ShowError(ex); }
        finally
        {
            _busy = false; MergeProgressBar.IsIndeterminate = false;
            MergeProgressBar.Visibility = Visibility.Collapsed;
            UpdateControls();
        }
    }
    /// <summary>
    /// Returns the file to reopen after a language switch, preferring the project file over the
    /// preview path, or null when nothing is open; throws if unsaved or running work would be lost.
    /// </summary>
    internal string? GetLanguageRestartFile()
    {
        // Undo history without a project file can't be restored after the reopen, so it also
        // blocks the switch.
        if (_busy || _gesture || _layoutPending || EditsDirty || FormDirty || ProjectHistoryDirty || _tool != Tool.Select || _mergeWorkspace
            || (_projectFilePath == null && (_history.CanUndo || _history.CanRedo)))
            throw new InvalidOperationException(L.T("Bitte offene Bearbeitungen als AIPDF speichern und laufende Werkzeuge beenden, bevor die Sprache gewechselt wird."));
        string? path = _projectFilePath ?? _previewPath;
        if (path != null && ! File.Exists(path))
            throw new IOException(L.T("Ein geöffnetes Dokument ist nicht mehr verfügbar. Bitte zuerst schließen."));
        return path;
    }

    internal bool CanCloseDocument()
    {
        if (_busy) { SetStatus("PDF wird verarbeitet. Bitte danach schließen."); return false; }
        return CanDiscardEdits();
    }

    internal void CloseDocument()
    {
        // Repeat calls return here, so closing twice does nothing.
        if (_closed) return;
        StopAutoScroll(); CancelEditGesture(); _closed = true; _active = false;
        // Incrementing the generation and request counters makes them differ from values captured
        // by work already started.
        _resizeTimer.Stop(); _renderTimer.Stop(); _previewGeneration++; _selectionRequest++;
        // Temp folders are handed to the host before the list is cleared.
        Host.RetainProjectFolders(_projectTempFolders); _projectTempFolders.Clear();
        // Wait(0) never blocks; if a running operation holds the gate, the preview is not disposed
        // here.
        if (_previewGate.Wait(0))
        {
            try { _preview.Dispose(); }
            finally { _previewGate.Release(); }
        }
        ResetInlineForm();
        _slots.Clear(); _pageSizes.Clear(); PreviewPages.Children.Clear();
    }
}
