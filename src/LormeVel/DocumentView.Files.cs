/*
 * Manages the tab's file handling: it opens PDFs or projects into the reader, parks and restores
 * the view when the tab is hidden or shown, and runs the merge workspace's file list, where files
 * can be added, dragged into a new order, removed or cleared. Every change to Files goes through
 * RefreshList, which keeps the output name and file count up to date. SetPreviewPath is the one
 * place the previewed document is swapped: it resets editing, drops the page slots and starts a
 * new preview request. User actions return early while _busy is set, so the list and preview stay
 * fixed during a running operation.
 */
#pragma warning disable CA1416
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using LormeVel.Core;
using Microsoft.Win32;

namespace LormeVel;

public partial class DocumentView : UserControl
{
    internal MainWindow Host { get; set; } = null!;
    internal bool IsBusy => _busy;
    /// <summary>
    /// Any one of these makes the tab count as in use: a previewed file, a tool other than Select,
    /// a running operation, unsaved edits or a merge workspace.
    /// </summary>
    internal bool IsEmpty => _previewPath == null && _tool == Tool.Select && !_busy && !EditsDirty && !_mergeWorkspace;
    /// <summary>
    /// The title comes from the first of these that applies: the merge label, the project display
    /// name, the previewed file name, or the new-tab label. A trailing bullet appears while edits,
    /// form values or project history are unsaved.
    /// </summary>
    internal string TabTitle => (_mergeWorkspace ? L.T("Zusammenführen") : _projectDisplayName ?? (_previewPath == null ? L.T("Neuer Tab") : Path.GetFileName(_previewPath))) + (EditsDirty || FormDirty || ProjectHistoryDirty ? " •" : "");
    internal string? TabPath => _projectDisplayName ?? _previewPath;

    readonly PdfPreviewSession _preview = new();
    readonly SemaphoreSlim _previewGate = new(1, 1);
    /// <summary>
    /// Re-fits the preview 220 ms after the last resize, and only while zoom is 0 or below. The
    /// render timer gathers render requests into one pass every 35 ms.
    /// </summary>
    readonly DispatcherTimer _resizeTimer = new() { Interval = TimeSpan.FromMilliseconds(220) };
    readonly DispatcherTimer _renderTimer = new() { Interval = TimeSpan.FromMilliseconds(35) };
    readonly List<PageSlot> _slots = [];
    readonly List<Size> _pageSizes = [];
    readonly List<PdfMarkup> _marks = [];
    readonly Dictionary<int, IReadOnlyList<SelectableWord>> _wordCache = [];
    List<SelectableWord> _selectedWords = [];
    int _selectedPage = -1;
    int _gesturePage = -1;
    string _selectedText = "";
    int _objectIndex = -1;
    readonly Dictionary<int, int> _rotations = [];
    long _sourceLength = -1;
    readonly EditHistory<EditSnapshot> _history = new();
    PdfMarkup[] _savedMarks = Array.Empty<PdfMarkup>();
    Dictionary<int, int> _savedRotations = new();
    PdfFormSession.Widget[] _formWidgets = Array.Empty<PdfFormSession.Widget>();
    string[] _formValues = Array.Empty<string>();
    readonly List<(int Index, string OnValue, Control Control)> _formControls = [];
    int _liveIndex = -1;
    int _snapPage = -1;
    readonly DispatcherTimer _autoScrollTimer = new() { Interval = TimeSpan.FromMilliseconds(16) };
    readonly DispatcherTimer _pageDragTimer = new() { Interval = TimeSpan.FromMilliseconds(30) };
    private void ReaderBody_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (RailTools is null || e.NewSize.Height <= 0 || e.NewSize.Width <= 0) return;
        // The wide 80 px rail is used only when the body is lower than 856 and at least 850 wide.
        // For example, 1200x800 gives 80, while 1200x900 or 700x800 gives 40.
        double width = e.NewSize.Height < 856 && e.NewSize.Width >= 850 ? 80 : 40;
        if (RailTools.Width != width) RailTools.Width = width;
        if (ToolPanel != null) ToolPanel.Width = e.NewSize.Width < 650 ? 250 : 316;
    }

    private void ToolbarScroll_MouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (ToolbarScroll.ScrollableWidth <= 0) return;
        // Subtracting Delta makes a forward wheel turn scroll left. The clamp keeps the offset
        // inside 0..ScrollableWidth, so offset 50 with delta 120 gives -70, which is clamped to 0.
        ToolbarScroll.ScrollToHorizontalOffset(Math.Clamp(ToolbarScroll.HorizontalOffset - e.Delta, 0, ToolbarScroll.ScrollableWidth));
        e.Handled = true;
    }
    readonly List<string> _projectTempFolders = new();

    public DocumentView()
    {
        InitializeComponent();
        if (CommercialServices.TestBuild) VersionLabel.Text += " TEST";
        DataContext = this;
        PreviewScroll.PreviewMouseRightButtonUp += Viewer_ContextMenu;
        InitializeAutoScroll();
        InitializePageDrag();
        // Each tick stops its own timer first, so one burst of requests leads to one refit or
        // render. Restarting the timer elsewhere pushes the pass back.
        _resizeTimer.Tick += async (_, _) => { _resizeTimer.Stop(); if (_active && _zoom <= 0) await RequestPreviewAsync(); };
        _renderTimer.Tick += async (_, _) => { _renderTimer.Stop(); await RenderVisibleAsync(); };
    }

    private void Window_Loaded(object sender, RoutedEventArgs e) => EnsureReady();

    bool _autoName = true;
    double _displayZoom = 1.0;
    double _fitFactor = 1.0;

    internal void EnsureReady()
    {
        // Runs only once. _ready also makes OutputName_TextChanged and FileList_SelectionChanged
        // ignore events that fire before the view is ready.
        if (_ready) return;
        _ready = true;
        UpdateControls();
    }

    internal void SetActive(bool active)
    {
        if (!active)
        {
            StopAutoScroll();
            CancelEditGesture();
        }
        // The scroll position and page are saved only when the tab goes from active to inactive,
        // so a second deactivation cannot overwrite a good saved position.
        if (_active && !active)
            _hiddenPosition = (PreviewScroll.HorizontalOffset, PreviewScroll.VerticalOffset, _pageIndex);
        _active = active;
        if (!active)
        {
            _resizeTimer.Stop();
            _renderTimer.Stop();
            // Releasing the page images frees the bitmaps of a hidden tab. ScheduleRender draws
            // them again when the tab is reactivated.
            foreach (var slot in _slots) slot.Image.Source = null;
        }
        else if (_ready && !_closed)
        {
            // Deferred to Loaded priority so layout has run first. The callback checks _active and
            // _closed again because the tab may have been hidden or closed in the meantime.
            _ = Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () =>
            {
                if (!_active || _closed) return;
                if (_hiddenPosition is { } saved)
                {
                    _hiddenPosition = null;
                    // Layout is forced before scrolling so the scroll extent already covers the
                    // pages. Otherwise the saved offsets could be cut down to a smaller extent.
                    PreviewScroll.UpdateLayout();
                    PreviewScroll.ScrollToHorizontalOffset(saved.X);
                    PreviewScroll.ScrollToVerticalOffset(saved.Y);
                    // With no pages, Math.Max yields 0, so the page index falls back to 0 instead
                    // of -1.
                    _pageIndex = Math.Clamp(saved.Page, 0, Math.Max(0, _pageCount - 1));
                    UpdateControls();
                }
                ScheduleRender();
                // Stop then Start restarts the refit delay rather than letting an earlier
                // countdown fire.
                if (_zoom <= 0 && _previewPath != null) { _resizeTimer.Stop(); _resizeTimer.Start(); }
            });
        }
    }

    internal async Task LoadFileAsync(string path)
    {
        EnsureReady();
        // Files with the .aipdf extension, in any letter case, open as projects. Any other path is
        // previewed as a PDF with the Select tool.
        if (string.Equals(Path.GetExtension(path), ".aipdf", StringComparison.OrdinalIgnoreCase))
            await OpenProjectAsync(path);
        else { SetTool(Tool.Select); SetPreviewPath(path); SetStatus(L.T("Bereit")); }
        if (_active && !_closed) FocusReader();
    }

    internal void StartMerge(string? source)
    {
        EnsureReady();
        _mergeWorkspace = true;
        SetTool(Tool.Merge);
        // The source goes through AddFiles, so it can still be skipped, for example if the file no
        // longer exists.
        if (source != null) AddFiles(new[] { source });
        Host.RefreshTab(this);
    }

    public ObservableCollection<PdfFileItem> Files { get; } = [];
    readonly LormeVel.Core.IPdfMergeService _mergeService = new LormeVel.Core.PdfMergeService();
    private void Add_Click(object sender, RoutedEventArgs e) => ChooseFiles();

    private void Open_Executed(object sender, ExecutedRoutedEventArgs e) => ChooseReaderFile();
    private void Open_Click(object sender, RoutedEventArgs e) => ChooseReaderFile();
    private void Open_CanExecute(object sender, CanExecuteRoutedEventArgs e) => e.CanExecute = !_busy;

    private void ChooseFiles()
    {
        if (_busy) return;
        var dialog = new OpenFileDialog { Filter = "PDF-Dateien (*.pdf)|*.pdf", Multiselect = true, CheckFileExists = true, Title = "PDF-Dateien hinzufügen" };
        if (dialog.ShowDialog(Host) == true) AddFiles(dialog.FileNames);
    }

    private void AddFiles(System.Collections.Generic.IEnumerable<string> paths)
    {
        if (_busy) return;
        PdfFileItem? first = null;
        int added = 0, skipped = 0;
        foreach (var raw in paths)
        {
            try
            {
                var path = Path.GetFullPath(raw);
                // An entry is skipped if its extension is not .pdf, the file is missing, or the
                // same full path is already listed (case ignored). An exception from an invalid
                // path is also counted as skipped.
                if (!string.Equals(Path.GetExtension(path), ".pdf", StringComparison.OrdinalIgnoreCase) || !File.Exists(path) || Files.Any(f => string.Equals(f.FullPath, path, StringComparison.OrdinalIgnoreCase)))
                { skipped++; continue; }
                var item = new PdfFileItem(path);
                Files.Add(item);
                first ??= item;
                added++;
            }
            catch { skipped++; }
        }
        // The first new item is selected only when nothing is selected or nothing is previewed. In
        // the merge tool, that selection starts its preview through FileList_SelectionChanged.
        if (first != null && (FileList.SelectedItem == null || _previewPath == null)) FileList.SelectedItem = first;
        RefreshList();
        SetStatus($"{added} PDF(s) hinzugefügt." + (skipped > 0 ? $" {skipped} Eintrag/Einträge übersprungen (keine PDF, nicht verfügbar oder bereits enthalten)." : ""));
    }

    private void RefreshList()
    {
        // While automatic naming is on, the output name follows the first file's BaseName. It
        // becomes empty once the list is empty.
        if (_autoName) SetOutputName(Files.FirstOrDefault()?.BaseName ?? "");
        CountLabel.Text = Files.Count == 1 ? "1 Datei" : $"{Files.Count} Dateien";
        UpdateControls();
    }

    private void SetOutputName(string name)
    {
        // Marks the change as coming from code, so OutputName_TextChanged keeps automatic naming
        // on. The finally block resets the flag even if setting the text throws.
        _settingName = true;
        try { OutputName.Text = name; }
        finally { _settingName = false; }
        UpdateControls();
    }

    /// <summary>
    /// Typing in the box turns automatic naming off until FirstName_Click turns it back on.
    /// </summary>
    private void OutputName_TextChanged(object sender, TextChangedEventArgs e) { if (!_ready) return; if (!_settingName) _autoName = false; UpdateControls(); }
    private void FirstName_Click(object sender, RoutedEventArgs e) { _autoName = true; RefreshList(); }

    private void FileList_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (_busy || FindItem(e.OriginalSource)?.Content is not PdfFileItem item) return;
        _autoName = false;
        SetOutputName(item.BaseName);
        SetStatus(item.FileName);
        e.Handled = true;
    }

    private ListBoxItem? FindItem(object source) => source is DependencyObject d ? ItemsControl.ContainerFromElement(FileList, d) as ListBoxItem : null;

    private void FileList_MouseDown(object sender, MouseButtonEventArgs e)
    {
        _dragStart = e.GetPosition(FileList);
        // Only a single click while not busy arms a drag. A double click leaves the candidate
        // null, so it cannot start a drag.
        _dragItem = e.ClickCount == 1 && !_busy ? (FindItem(e.OriginalSource)?.Content as PdfFileItem) : null;
    }

    private void FileList_MouseUp(object sender, MouseButtonEventArgs e) => _dragItem = null;

    private void FileList_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
    {
        if (_busy || e.LeftButton != MouseButtonState.Pressed || _dragItem == null) return;
        var p = e.GetPosition(FileList);
        // The drag starts only after the pointer moves past the system drag distance on at least
        // one axis.
        if (Math.Abs(p.X - _dragStart.X) < SystemParameters.MinimumHorizontalDragDistance
            && Math.Abs(p.Y - _dragStart.Y) < SystemParameters.MinimumVerticalDragDistance) return;
        var item = _dragItem;
        // The candidate is cleared before DoDragDrop, which blocks until the drop ends, so later
        // move events cannot start a second drag.
        _dragItem = null;
        // The payload is the item's full path under DragFormat. FileList_Drop uses it to find the
        // item again.
        DragDrop.DoDragDrop(FileList, new DataObject(DragFormat, item.FullPath), DragDropEffects.Move);
    }

    private void Window_DragOver(object sender, DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
        e.Effects = _busy ? DragDropEffects.None : DragDropEffects.Copy;
        e.Handled = true;
    }

    private void Window_Drop(object sender, DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
        if (!_busy && e.Data.GetData(DataFormats.FileDrop) is string[] paths)
        {
            // Dropped files join the merge list while the merge tool is active. Otherwise they are
            // opened.
            if (_tool == Tool.Merge) AddFiles(paths);
            else OpenPaths(paths);
        }
        e.Handled = true;
    }

    private void FileList_DragOver(object sender, DragEventArgs e)
    {
        if (_busy) { e.Effects = DragDropEffects.None; }
        else if (e.Data.GetDataPresent(DragFormat))
        {
            e.Effects = DragDropEffects.Move;
            var p = e.GetPosition(FileList);
            // Dragging within 25 px of the top or bottom edge scrolls the list by one line on each
            // DragOver event.
            if (p.Y < 25) FindScrollViewer(FileList)?.LineUp();
            else if (p.Y > FileList.ActualHeight - 25) FindScrollViewer(FileList)?.LineDown();
        }
        else e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    /// <summary>
    /// Searches depth-first, root included, and returns the first ScrollViewer it finds.
    /// </summary>
    private static ScrollViewer? FindScrollViewer(DependencyObject root)
    {
        if (root is ScrollViewer found) return found;
        for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(root); i++)
        {
            var inner = FindScrollViewer(System.Windows.Media.VisualTreeHelper.GetChild(root, i));
            if (inner != null) return inner;
        }

        return null;
    }

    private void FileList_Drop(object sender, DragEventArgs e)
    {
        e.Handled = true;
        if (_busy) return;
        if (e.Data.GetDataPresent(DragFormat) && e.Data.GetData(DragFormat) is string draggedPath)
        {
            var dragged = Files.FirstOrDefault(f => string.Equals(f.FullPath, draggedPath, StringComparison.OrdinalIgnoreCase));
            if (dragged != null)
            {
                int from = Files.IndexOf(dragged);
                if (from < 0) return;
                var item = FindItem(e.OriginalSource);
                // The insertion index counts items as they are before removal. Dropping on the
                // lower half of an item means "after it", and dropping on empty space means "at
                // the end".
                int to = item?.Content is PdfFileItem target
                    ? Files.IndexOf(target) + (e.GetPosition(item).Y > item.ActualHeight / 2 ? 1 : 0)
                    : Files.Count;
                // Moving down shifts later items one place up once the source is taken out, so 1
                // is subtracted. With 4 items, dragging index 0 onto the lower half of index 2
                // gives to 3 and adjusted 2. Dropping on empty space gives 4, which becomes 3.
                int adjusted = Math.Clamp(to - (from < to ? 1 : 0), 0, Files.Count - 1);
                if (from != adjusted) Files.Move(from, adjusted);
                FileList.SelectedItem = dragged;
                FileList.ScrollIntoView(dragged);
                RefreshList();
                return;
            }
        }
        // Files dropped from outside the list are added just like chosen files.
        if (e.Data.GetData(DataFormats.FileDrop) is string[] dropped) AddFiles(dropped);
    }

    private void Up_Click(object sender, RoutedEventArgs e) => MoveSelected(-1);
    private void Down_Click(object sender, RoutedEventArgs e) => MoveSelected(1);
    private void MoveSelected(int delta)
    {
        if (_busy || FileList.SelectedItem is not PdfFileItem item) return;
        int from = Files.IndexOf(item), to = from + delta;
        // A move past either end of the list is ignored.
        if (to < 0 || to >= Files.Count) return;
        Files.Move(from, to);
        FileList.SelectedItem = item;
        FileList.ScrollIntoView(item);
        RefreshList();
    }

    private void Remove_Click(object sender, RoutedEventArgs e) => RemoveSelected();
    private void RemoveSelected()
    {
        if (_busy || FileList.SelectedItem is not PdfFileItem item) return;
        int index = Files.IndexOf(item);
        Files.Remove(item);
        // Selects the item that now sits at the removed index, or the last item if the last one
        // was removed. Removing index 4 of 5 selects index 3.
        FileList.SelectedIndex = Files.Count == 0 ? -1 : Math.Min(index, Files.Count - 1);
        // An emptied list turns automatic naming back on and clears the preview.
        if (Files.Count == 0) { _autoName = true; SetPreviewPath(null); }
        RefreshList();
    }

    private void Clear_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        Files.Clear();
        _autoName = true;
        SetPreviewPath(null);
        RefreshList();
        SetStatus(L.T("Dokumentenliste geleert."));
    }

    private void FileList_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Delete) { RemoveSelected(); e.Handled = true; return; }
        // The is-pattern binds before the &&, so only Ctrl+Up and Ctrl+Down reorder the list.
        bool move = (Keyboard.Modifiers & ModifierKeys.Control) != 0 && e.Key is Key.Up or Key.Down;
        if (move) { MoveSelected(e.Key == Key.Up ? -1 : 1); e.Handled = true; }
    }

    private void FileList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The list selection drives the preview only in the merge tool.
        if (!_ready || _tool != Tool.Merge) return;
        SetPreviewPath((FileList.SelectedItem as PdfFileItem)?.FullPath);
        UpdateControls();
    }

    private void SetPreviewPath(string? path)
    {
        // Choosing the same path again, in any letter case, does nothing, so reselecting a file
        // does not reload it.
        if (string.Equals(_previewPath, path, StringComparison.OrdinalIgnoreCase)) return;
        ResetEditing();
        _projectDisplayName = null;
        _previewPath = path;
        CaptureSourceStamp(path);
        // Zoom goes back to 0, the value the resize handler treats as automatic fit.
        _pageIndex = 0; _pageCount = 0; _zoom = 0;
        _renderTimer.Stop();
        _slots.Clear(); _pageSizes.Clear();
        PreviewPages.Children.Clear();
        Host.RefreshTab(this);
        EmptyPanel.Visibility = path == null ? Visibility.Visible : Visibility.Collapsed;
        PreviewMessage.Text = L.T("PDF wird geladen …");
        PreviewMessage.Visibility = path == null ? Visibility.Collapsed : Visibility.Visible;
        SplitName.Text = path == null ? "" : Path.GetFileNameWithoutExtension(path);
        PageSelection.Text = "1";
        PreviewScroll.ScrollToHome();
        UpdateControls();
        _ = RequestPreviewAsync();
    }

    private void ReplaceSelectedText()
    {
        if (!CanReplaceSelectedText(_selectedPage) || _previewPath == null) return;
        try
        {
            PdfMarkupService.CheckEditablePage(_previewPath, _selectedPage);

            // The leftmost word supplies the font, size, page size and ink. The box grows to cover
            // every selected word.
            var first = _selectedWords.OrderBy(w => w.Box.X).First();
            var box = first.Box;
            foreach (var word in _selectedWords) box.Union(word.Box);
            string font = first.Font;
            // A subset font name carries a six-letter tag and '+', as in "ABCDEF+Arial-Bold". The
            // tag is removed only when '+' sits at index 6.
            int subset = font.IndexOf('+');
            if (subset == 6) font = font[(subset + 1)..];
            bool bold = font.Contains("bold", StringComparison.OrdinalIgnoreCase);
            bool italic = font.Contains("italic", StringComparison.OrdinalIgnoreCase) || font.Contains("oblique", StringComparison.OrdinalIgnoreCase);
            static string normalise(string value) => value.Replace("-", "", StringComparison.Ordinal).Replace(" ", "", StringComparison.Ordinal).Replace(",", "", StringComparison.Ordinal);
            string family = normalise(font);
            // Hyphens, spaces and commas are removed from both names before comparing. The longest
            // installed name that is a prefix, matched case-sensitively, wins, so "Arial Narrow"
            // beats "Arial" for "ArialNarrow-Bold". If none matches, Arial is used.
            string fontFamily = InstalledFontResolver.Names.OrderByDescending(n => n.Length)
                .FirstOrDefault(n => family.StartsWith(normalise(n), StringComparison.Ordinal)) ?? "Arial";
            // The font size is limited to 4..144 points. A size that is not finite becomes 12.
            double size = double.IsFinite(first.Size) ? Math.Clamp(first.Size, 4, 144) : 12;
            // The replacement goes ahead only if the user picks Yes. No is the default button.
            if (DesignDialog.Show(Host, "Der ausgewählte Text wird mit einer neuen, editierbaren Textbox überdeckt. Der Originaltext bleibt im PDF enthalten und kann weiterhin gefunden oder kopiert werden. Nur für optische Korrekturen auf einfarbigem Hintergrund verwenden, nicht für vertrauliche Daten.\n\nErkannte Schrift: " + first.Font + " · verwendete Schrift: " + fontFamily + ". Position, Schrift und Farbe sind eine Annäherung.", "PDF-Text optisch ersetzen", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning, System.Windows.MessageBoxResult.No, "Optisch ersetzen") != System.Windows.MessageBoxResult.Yes) return;
            // The coordinates are page fractions. Padding of 2 points left, 3 right, a quarter of
            // the size above and 0.7 of the size below is converted by page width or height and
            // clamped to 0..1. On a 600-point-wide page, the 2 points become about 0.0033.
            double left = Math.Clamp(box.Left - 2 / first.PageWidth, 0, 1), top = Math.Clamp(box.Top - size * .25 / first.PageHeight, 0, 1), right = Math.Clamp(box.Right + 3 / first.PageWidth, 0, 1), bottom = Math.Clamp(box.Bottom + size * .7 / first.PageHeight, 0, 1);
            PdfMarkup markup = new(_selectedPage, MarkupKind.Text, left, top, right, bottom, _selectedText, size, fontFamily, bold, italic, uint.MaxValue, null, first.Ink, 0);
            ClearSelection();
            RedrawOverlays();
            // A null result means the user cancelled, and nothing is added. RememberEdit runs
            // before the insert so the undo snapshot holds the state before the change.
            var edited = EditProperties(markup, -1);
            if (edited == null) return;
            RememberEdit();
            _marks.Add(edited);
            // The new markup becomes the selected object in object mode so it can be adjusted
            // right away.
            _objectIndex = _marks.Count - 1;
            _mode = ReaderMode.Object;
            RedrawOverlays();
            UpdateControls();
            SetStatus("Optische Textersetzung eingefügt.");
        }
        catch (Exception ex) { ShowError(ex); }
    }
}
