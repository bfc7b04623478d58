/*
 * Shows any unhandled exception from the UI dispatcher in a message box and marks it handled, so
 * the app keeps running. At startup it also starts a quiet update check, without awaiting it, when
 * AutoUpdate is on.
 */
using System.Windows;

namespace ExportFinder;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        DispatcherUnhandledException += OnUnhandled;

        if (GlobalSettings.Instance.AutoUpdate)
            try { _ = UpdateChecker.CheckAsync(Current?.MainWindow, quiet: true); } catch { }
    }

    private void OnUnhandled(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        MessageBox.Show(e.Exception.Message, "ExportFinder — unexpected error", MessageBoxButton.OK, MessageBoxImage.Error);
        e.Handled = true;
    }
}
