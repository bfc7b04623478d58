/*
 * Runs a two-page install wizard: the folder page validates a destination, the notice page
 * requires the accept checkbox, and installing runs Setup.InstallCore on a worker thread while
 * Progress callbacks update the bar and status text. _installing blocks window closing while files
 * are copied. ExitCode stays 1 unless the install succeeds or the user launches or closes after
 * it; Setup.Main returns it once the window closes.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;

namespace ExportFinderSetup;

public partial class InstallerWindow : Window
{
    /// <summary>
    /// Starts at 1 so closing the window before a successful install reports failure.
    /// </summary>
    public int ExitCode { get; private set; } = 1;

    /// <summary>
    /// Set only while InstallCore is running; OnClosing reads it to refuse closing mid-copy.
    /// </summary>
    private bool _installing;
    /// <summary>
    /// Holds the exe path returned by InstallCore and stays null until an install succeeds.
    /// </summary>
    private string? _installedExe;

    public InstallerWindow(string defaultDest)
    {
        InitializeComponent();
        PathBox.Text = defaultDest;
    }

    // ---- Page 1 -> Page 2 -----------------------------------------------------
    private void OnContinue(object sender, RoutedEventArgs e)
    {
        if (!ValidateDest(out var dest)) return;
        // Dest is validated; keep the textbox text (don't replace with the
        // normalized path) so the user's chosen form isn't rewritten.

        FolderPage.Visibility = Visibility.Collapsed;
        LegalPage.Visibility = Visibility.Visible;
        BackBtn.Visibility = AcceptBtn.Visibility = Visibility.Visible;
        ContinueBtn.Visibility = Visibility.Collapsed;
        // Re-syncs the button with the checkbox, which may have been ticked before the user went
        // back.
        AcceptBtn.IsEnabled = AcceptCheck.IsChecked == true;
        StatusText.Text = "Please review and accept the notice.";
    }

    // ---- Page 2 -> Page 1 -----------------------------------------------------
    private void OnBack(object sender, RoutedEventArgs e)
    {
        LegalPage.Visibility = Visibility.Collapsed;
        FolderPage.Visibility = Visibility.Visible;
        BackBtn.Visibility = AcceptBtn.Visibility = Visibility.Collapsed;
        ContinueBtn.Visibility = Visibility.Visible;
        StatusText.Text = "Ready to install.";
    }

    private void OnAcceptToggled(object sender, RoutedEventArgs e)
    {
        AcceptBtn.IsEnabled = AcceptCheck.IsChecked == true;
    }

    // ---- Folder helpers -------------------------------------------------------
    private bool ValidateDest(out string dest)
    {
        dest = PathBox.Text.Trim();
        if (dest.Length == 0)
        {
            StatusText.Text = "Please choose an installation folder.";
            return false;
        }
        // GetFullPath throws on malformed paths and makes relative ones absolute against the
        // current directory; the out value is that full path, which OnInstall passes to
        // InstallCore.
        try { dest = Path.GetFullPath(dest); }
        catch
        {
            StatusText.Text = "That installation path is not valid.";
            return false;
        }
        return true;
    }

    private void OnBrowse(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFolderDialog { Title = "Choose where to install ExportFinder" };
        try
        {
            // GetParent can throw on invalid text; the empty catch leaves the dialog's default
            // start folder.
            var parent = Directory.GetParent(PathBox.Text.Trim())?.FullName;
            if (parent != null && Directory.Exists(parent))
                dlg.InitialDirectory = parent;
        }
        catch { }
        if (dlg.ShowDialog(this) != true) return;
        var chosen = dlg.FolderName;
        // Adds the app folder unless the choice already ends in it, ignoring case: C:\Tools
        // becomes C:\Tools\ExportFinder, while C:\Tools\exportfinder is kept.
        if (!string.Equals(Path.GetFileName(chosen.TrimEnd(Path.DirectorySeparatorChar)),
                Setup.AppName, StringComparison.OrdinalIgnoreCase))
            chosen = Path.Combine(chosen, Setup.AppName);
        PathBox.Text = chosen;
    }

    // ---- Install --------------------------------------------------------------
    private async void OnInstall(object sender, RoutedEventArgs e)
    {
        if (AcceptCheck.IsChecked != true)
        {
            StatusText.Text = "You must accept the notice to install.";
            return;
        }
        // Validates again because the text is only checked when leaving page 1; on failure it
        // returns there so the path can be corrected.
        if (!ValidateDest(out var dest))
        {
            OnBack(sender, e);
            return;
        }

        _installing = true;
        BackBtn.IsEnabled = AcceptBtn.IsEnabled = CancelBtn.IsEnabled =
            AcceptCheck.IsEnabled = false;
        Bar.Visibility = Visibility.Visible;
        Bar.Value = 0;

        // Progress objects made on the UI thread post their reports back to it, so these lambdas
        // can touch controls; the 0-to-1 fraction becomes a percent, e.g. 0.25 gives 25.
        var progress = new Progress<double>(v => Bar.Value = v * 100.0);
        var status = new Progress<string>(s => StatusText.Text = s);

        try
        {
            // Task.Run keeps the window responsive during the copy, and the await resumes on the
            // UI thread.
            _installedExe = await Task.Run(() => Setup.InstallCore(false, dest, progress, status));
            _installing = false;

            Bar.Value = 100;
            StatusText.Text = "Installation complete.";
            BackBtn.Visibility = CancelBtn.Visibility = AcceptBtn.Visibility = Visibility.Collapsed;
            AcceptCheck.Visibility = Visibility.Collapsed;
            LaunchBtn.Visibility = CloseBtn.Visibility = Visibility.Visible;
            ExitCode = 0;
        }
        catch (Exception ex)
        {
            _installing = false;
            Bar.Visibility = Visibility.Collapsed;
            StatusText.Text = "Installation failed.";
            // Re-enables the controls so the user can retry or go back after an error.
            BackBtn.IsEnabled = AcceptBtn.IsEnabled = CancelBtn.IsEnabled =
                AcceptCheck.IsEnabled = true;
            MessageBox.Show(this, ex.Message,
                $"{Setup.AppName} Setup — installation failed",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void OnLaunch(object sender, RoutedEventArgs e)
    {
        try
        {
            // Launch errors are swallowed; the window still closes with ExitCode 0.
            if (_installedExe != null)
                Process.Start(new ProcessStartInfo(_installedExe)
                {
                    UseShellExecute = true,
                    WorkingDirectory = Path.GetDirectoryName(_installedExe),
                });
        }
        catch { }
        ExitCode = 0;
        Close();
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        ExitCode = 1;
        Close();
    }

    private void OnCloseDone(object sender, RoutedEventArgs e)
    {
        ExitCode = 0;
        Close();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        if (_installing) { e.Cancel = true; return; }
        base.OnClosing(e);
    }
}
