using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace LormeVel;

/// <summary>
/// Preferences, licence and updates. Each change is applied at once through App.SetPreferences;
/// a language change, an update install and exit close the dialog first, because they close
/// every window.
/// </summary>
internal static class SettingsDialog
{
    private static readonly string[] Themes = ["windows", "light", "dark"];

    internal static void Show(MainWindow owner)
    {
        var app = (App)Application.Current;
        var d = new Window { Owner = owner, Title = L.T("Einstellungen"), Width = 440, SizeToContent = SizeToContent.Height, MaxHeight = SystemParameters.WorkArea.Height * .88, ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner, ShowInTaskbar = false };
        d.SetResourceReference(Control.BackgroundProperty, "Panel");
        d.SetResourceReference(Control.ForegroundProperty, "Ink");
        var p = new StackPanel { Margin = new Thickness(20) };
        d.Content = new ScrollViewer { Content = p, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        var error = new TextBlock { Foreground = Brushes.IndianRed, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0) };
        Action? after = null;
        bool loading = false;
        CheckBox snapping = null!, quickStart = null!, autoUpdate = null!, installOnExit = null!;

        void Heading(string text) => p.Children.Add(new TextBlock { Text = L.T(text), FontSize = 16, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, p.Children.Count == 0 ? 0 : 16, 0, 6) });
        Button Add(string label, Action action)
        {
            var b = new Button { Content = L.T(label), Margin = new Thickness(0, 6, 0, 0), Padding = new Thickness(8, 4, 8, 4) };
            b.Click += (_, _) => action();
            p.Children.Add(b);
            return b;
        }
        void Finish(Action action) { after = action; d.Close(); }
        ComboBox Choice(string label, IEnumerable<string> items)
        {
            p.Children.Add(new TextBlock { Text = L.T(label), Margin = new Thickness(0, 4, 0, 4) });
            var box = new ComboBox { ItemsSource = items.ToArray(), Margin = new Thickness(0, 0, 0, 6) };
            p.Children.Add(box);
            return box;
        }
        // The controls show the preferences in use afterwards, so a failed save shows the old ones.
        bool Apply(Func<UserPreferences, UserPreferences> change)
        {
            try { error.Text = ""; app.SetPreferences(change(app.Preferences)); return true; }
            catch (Exception ex) { error.Text = ex.Message; return false; }
            finally { Load(); }
        }
        CheckBox Option(string label, Func<UserPreferences, bool, UserPreferences> change)
        {
            var box = new CheckBox { Content = L.T(label), Margin = new Thickness(0, 4, 0, 4) };
            box.SetResourceReference(Control.ForegroundProperty, "Ink");
            box.Click += (_, _) => Apply(x => change(x, box.IsChecked == true));
            p.Children.Add(box);
            return box;
        }

        Heading("Darstellung");
        var theme = Choice("Farbschema", new[] { "Windows", "Hell", "Dunkel" }.Select(L.T));
        var language = Choice("Sprache", L.Names.Select((name, i) => i == 0 ? L.T("Systemsprache") : name));
        snapping = Option("Objekte beim Verschieben einrasten", (x, on) => x with { Snapping = on });
        quickStart = Option("Schnellstart: lormeVel im Hintergrund bereithalten", (x, on) => x with { QuickStart = on });
        void Load()
        {
            loading = true;
            var x = app.Preferences;
            theme.SelectedIndex = Math.Max(0, Array.IndexOf(Themes, x.Theme));
            language.SelectedIndex = Math.Max(0, Array.IndexOf(L.Codes, x.Language));
            snapping.IsChecked = x.Snapping;
            quickStart.IsChecked = x.QuickStart;
            autoUpdate.IsChecked = x.AutoUpdate;
            installOnExit.IsChecked = x.InstallOnExit;
            // Installing on exit needs the automatic update check.
            installOnExit.IsEnabled = x.AutoUpdate;
            loading = false;
        }
        theme.SelectionChanged += (_, _) => { if (!loading) Apply(x => x with { Theme = Themes[theme.SelectedIndex] }); };
        language.SelectionChanged += (_, _) =>
        {
            if (loading) return;
            string code = L.Codes[language.SelectedIndex];
            if (DesignDialog.Show(d, "Für den Sprachwechsel wird lormeVel neu gestartet. Geöffnete Dokumente werden wieder geöffnet.", "Sprache", MessageBoxButton.OKCancel, MessageBoxImage.Question, MessageBoxResult.Cancel, "Neu starten") != MessageBoxResult.OK)
            { Load(); return; }
            string[] files;
            // App and the views refuse while documents are busy, unsaved or still opening.
            try { files = app.GetLanguageRestartFiles(); }
            catch (Exception ex) { error.Text = ex.Message; Load(); return; }
            if (Apply(x => x with { Language = code })) Finish(() => app.RestartForLanguage(files));
        };

        Heading("Lizenz");
        var status = new TextBlock { TextWrapping = TextWrapping.Wrap };
        p.Children.Add(status);
        var keyLabel = new TextBlock { Text = L.T("Lizenzschlüssel"), Margin = new Thickness(0, 8, 0, 4) };
        var key = new TextBox { MaxLength = 256, Padding = new Thickness(6) };
        key.SetResourceReference(Control.BackgroundProperty, "Field");
        key.SetResourceReference(Control.ForegroundProperty, "Ink");
        p.Children.Add(keyLabel);
        p.Children.Add(key);
        Button activate = null!, deactivate = null!;
        void License()
        {
            var c = app.Commercial;
            status.Text = c.LicenseStatus;
            // A centrally managed licence is neither activated nor deactivated here.
            keyLabel.Visibility = key.Visibility = activate.Visibility = !c.IsManaged && !c.HasActivation ? Visibility.Visible : Visibility.Collapsed;
            deactivate.Visibility = !c.IsManaged && c.HasActivation ? Visibility.Visible : Visibility.Collapsed;
        }
        async void Run(Func<Task> action)
        {
            activate.IsEnabled = deactivate.IsEnabled = false;
            error.Text = "";
            try { await action(); key.Clear(); }
            catch (Exception ex) { error.Text = ex.Message; }
            finally { activate.IsEnabled = deactivate.IsEnabled = true; License(); }
        }
        activate = Add("Aktivieren", () => Run(() => app.Commercial.ActivateAsync(key.Text)));
        deactivate = Add("Lizenz deaktivieren", () =>
        {
            if (DesignDialog.Show(d, "Die Lizenz auf diesem Gerät deaktivieren?", "Lizenz", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No, "Deaktivieren") == MessageBoxResult.Yes)
                Run(app.Commercial.DeactivateAsync);
        });

        Heading("Updates");
        autoUpdate = Option("Automatisch nach Updates suchen", (x, on) => x with { AutoUpdate = on });
        installOnExit = Option("Updates beim Beenden installieren", (x, on) => x with { InstallOnExit = on });
        p.Children.Add(new TextBlock { Text = app.Commercial.UpdateStatus is "" ? L.T("Noch keine Update-Prüfung.") : app.Commercial.UpdateStatus, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) });
        if (app.Commercial.CanInstall) Add("Update installieren und lormeVel beenden", () => Finish(() => app.ExitCompletely(true)));

        p.Children.Add(error);
        Add("lormeVel beenden", () => Finish(() => app.ExitCompletely()));
        var close = Add("Schließen", d.Close);
        close.IsCancel = true;
        close.SetResourceReference(FrameworkElement.StyleProperty, "PrimaryButton");
        Load();
        License();
        d.ShowDialog();
        after?.Invoke();
    }
}
