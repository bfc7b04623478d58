/*
 * Edits a copy of the shared settings, filled into the controls when the window opens. Save writes
 * the copy through GlobalSettings.Save, which raises Changed so open windows update. Cancel and
 * closing the window save nothing.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using Microsoft.Win32;

namespace ExportFinder;

public partial class SettingsWindow : Window
{
    public SettingsWindow()
    {
        InitializeComponent();
        ThemeHelper.EnableDarkTitleBar(this);
        LoadFrom(GlobalSettings.Instance);
    }

    private void LoadFrom(GlobalSettings s)
    {
        StartPathBox.Text = s.StartPath;
        RecursiveChk.IsChecked = s.Recursive;
        FontSizeBox.Text = s.FontSize.ToString(CultureInfo.InvariantCulture);
        AutoUpdateChk.IsChecked = s.AutoUpdate;
    }

    private void OnBrowse(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFolderDialog { Title = "Choose the starting folder" };
        try { if (Directory.Exists(StartPathBox.Text.Trim())) dlg.InitialDirectory = StartPathBox.Text.Trim(); } catch { }
        if (dlg.ShowDialog(this) == true) StartPathBox.Text = dlg.FolderName;
    }

    /// <summary>
    /// Only refills the controls with defaults; nothing is stored until Save is pressed.
    /// </summary>
    private void OnRestore(object sender, RoutedEventArgs e) => LoadFrom(new GlobalSettings());

    private void OnCancel(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }

    private void OnSave(object sender, RoutedEventArgs e)
    {
        var s = GlobalSettings.Instance.Clone();
        string path = StartPathBox.Text.Trim().Trim('"');
        // An empty box keeps the current start path instead of clearing it.
        if (path.Length > 0) s.StartPath = path;
        s.Recursive = RecursiveChk.IsChecked == true;
        s.AutoUpdate = AutoUpdateChk.IsChecked == true;
        // Text that does not parse as a number keeps the previous size. A parsed size is clamped
        // to 8–20 when Save runs.
        if (double.TryParse(FontSizeBox.Text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double fs))
            s.FontSize = fs;

        s.Save();
        DialogResult = true;
        Close();
    }
}
