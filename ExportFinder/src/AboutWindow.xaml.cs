/*
 * Shows the running version, and runs an update check that is not quiet from a button. Opening and
 * closing it changes no settings.
 */
using System.Windows;

namespace ExportFinder;

public partial class AboutWindow : Window
{
    public AboutWindow()
    {
        InitializeComponent();
        ThemeHelper.EnableDarkTitleBar(this);
        VersionText.Text = "v" + UpdateChecker.CurrentText;
    }

    private async void OnCheckUpdates(object sender, RoutedEventArgs e) => await UpdateChecker.CheckAsync(this, quiet: false);

    private void OnClose(object sender, RoutedEventArgs e) => Close();
}
