using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace LormeVel;

/// <summary>A window with one DocumentView per tab.</summary>
public partial class MainWindow : Window
{
    public MainWindow() => InitializeComponent();

    private IEnumerable<DocumentView> Views => Tabs.Items.OfType<TabItem>().Select(t => (DocumentView)t.Content);
    private DocumentView? Current => (Tabs.SelectedItem as TabItem)?.Content as DocumentView;
    internal bool IsBusy => Views.Any(v => v.IsBusy);

    /// <summary>Gives a new or warm window its first empty tab; later calls keep the tabs.</summary>
    internal void Prepare()
    {
        if (Tabs.Items.Count == 0) AddTab();
        Current?.EnsureReady();
    }

    /// <summary>
    /// Theme and snapping are read where they are used (DynamicResource, DocumentView.SnapEnabled),
    /// so the window itself shows no preference to re-read.
    /// </summary>
    internal void RefreshPreferences()
    {
    }

    private DocumentView AddTab()
    {
        var view = new DocumentView { Host = this };
        var title = new TextBlock { MaxWidth = 200, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
        var close = new Button { Content = "×", Padding = new Thickness(5, 0, 5, 1), Margin = new Thickness(6, 0, 0, 0), ToolTip = L.T("Tab schließen (Strg+W)") };
        close.SetResourceReference(StyleProperty, "ToolButton");
        var header = new DockPanel();
        DockPanel.SetDock(close, Dock.Right);
        header.Children.Add(close);
        header.Children.Add(title);
        // The header keeps its title block in Tag for RefreshTab.
        var item = new TabItem { Header = header, Content = view, Tag = title };
        close.Click += (_, _) => CloseTab(item);
        Tabs.Items.Add(item);
        view.EnsureReady();
        Tabs.SelectedItem = item;
        RefreshTab(view);
        return view;
    }

    internal void RefreshTab(DocumentView view)
    {
        if (Tabs.Items.OfType<TabItem>().FirstOrDefault(t => t.Content == view) is not { Tag: TextBlock title, Header: FrameworkElement header }) return;
        title.Text = view.TabTitle;
        header.ToolTip = view.TabPath;
        if (view == Current) Title = view.TabTitle + " – lormeVel";
    }

    /// <summary>
    /// Opens each file into the current tab while it is empty, otherwise into a new tab.
    /// newTab: true puts every file in a new tab and leaves the current one as it is — used for a
    /// copy just written beside its source (filled form, export results); false for files the
    /// user opens.
    /// </summary>
    internal async Task OpenFilesAsync(string[] args, bool newTab)
    {
        foreach (var path in args)
        {
            var view = !newTab && Current is { IsEmpty: true } current ? current : AddTab();
            await view.LoadFileAsync(path);
        }
    }

    internal async void OpenFiles(IEnumerable<string> paths, bool newTab)
    {
        try { await OpenFilesAsync(paths.ToArray(), newTab); }
        catch (Exception ex) { DesignDialog.Show(this, ex.Message, "Datei öffnen", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK, "Statisch exportieren"); }
    }

    internal void OpenMergeWorkspace(string? source) => AddTab().StartMerge(source);

    internal void OpenExportResults(string[] files) => OpenFiles(files, true);

    internal void RetainProjectFolders(IEnumerable<string> paths) => ((App)Application.Current).RetainProjectFolders(paths);

    /// <summary>Every open document; a view that cannot restart throws with its reason.</summary>
    internal string[] GetLanguageRestartFiles() => Views.Select(v => v.GetLanguageRestartFile()).OfType<string>().ToArray();

    private void CloseTab(TabItem item)
    {
        // The last tab closes the window, which asks the view itself.
        if (Tabs.Items.Count == 1) { Close(); return; }
        var view = (DocumentView)item.Content;
        if (!view.CanCloseDocument()) return;
        view.CloseDocument();
        Tabs.Items.Remove(item);
    }

    private void Tabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Lists and combo boxes inside a view raise the same bubbling event.
        if (e.OriginalSource != Tabs) return;
        foreach (var item in e.RemovedItems.OfType<TabItem>()) ((DocumentView)item.Content).SetActive(false);
        if (Current is not { } view) return;
        view.SetActive(true);
        RefreshTab(view);
        // The view is attached by the next layout pass; focus follows once it is there.
        _ = Dispatcher.BeginInvoke(DispatcherPriority.Input, () => { if (Current == view) view.FocusReader(); });
    }

    /// <summary>Shortcuts a view leaves unhandled; Ctrl+O and Ctrl+P also reach it without focus.</summary>
    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        if (!Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) return;
        switch (e.Key)
        {
            case Key.T: AddTab(); break;
            case Key.W: if (Tabs.SelectedItem is TabItem item) CloseTab(item); break;
            case Key.O: Current?.ChooseReaderFile(); break;
            case Key.P: Current?.PrintCurrent(); break;
            case Key.Tab:
                int step = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? -1 : 1;
                Tabs.SelectedIndex = (Tabs.SelectedIndex + step + Tabs.Items.Count) % Tabs.Items.Count;
                break;
            default: return;
        }
        e.Handled = true;
    }

    private void NewTab_Click(object sender, RoutedEventArgs e) => AddTab();

    private void Settings_Click(object sender, RoutedEventArgs e) => SettingsDialog.Show(this);

    private void Strip_DragOver(object sender, DragEventArgs e)
    {
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void Strip_Drop(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(DataFormats.FileDrop) is string[] paths) OpenFiles(paths, false);
        e.Handled = true;
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        // Every view is asked first; the first that refuses keeps the window and is shown.
        foreach (var item in Tabs.Items.OfType<TabItem>())
        {
            if (((DocumentView)item.Content).CanCloseDocument()) continue;
            Tabs.SelectedItem = item;
            e.Cancel = true;
            return;
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        // Before the Closed handlers, so App receives the project folders before it cleans them.
        foreach (var view in Views) view.CloseDocument();
        base.OnClosed(e);
    }
}
