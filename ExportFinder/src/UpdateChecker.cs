using System.Diagnostics;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Windows;

namespace ExportFinder;

/// <summary>Compares the running version with the latest release in the maker's release feed.</summary>
public static class UpdateChecker
{
    private const string LatestReleaseUrl = "https://api.github.com/repos/EvdaLinInc/ExportFinder/releases/latest";

    private static readonly HttpClient Http = CreateClient();

    /// <summary>The running version as major.minor.build, e.g. "1.0.0".</summary>
    public static string CurrentText => (Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0)).ToString(3);

    /// <summary>
    /// Offers the latest release's page when it is newer. Failures are not caught: a user-started
    /// check awaits them on the dispatcher, a quiet one just ends with them.
    /// </summary>
    public static async Task CheckAsync(Window? owner, bool quiet)
    {
        using var doc = JsonDocument.Parse(await Http.GetStringAsync(LatestReleaseUrl));
        string tag = doc.RootElement.GetProperty("tag_name").GetString() ?? "";
        string page = doc.RootElement.GetProperty("html_url").GetString() ?? "";
        var latest = Version.Parse(tag.TrimStart('v', 'V'));

        if (latest > Version.Parse(CurrentText))
        {
            string text = $"ExportFinder {latest} is available (this is {CurrentText}). Open its download page?";
            if (Show(owner, text, MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                Process.Start(new ProcessStartInfo(page) { UseShellExecute = true });
        }
        else if (!quiet)
        {
            Show(owner, $"ExportFinder {CurrentText} is the latest version.", MessageBoxButton.OK);
        }
    }

    private static MessageBoxResult Show(Window? owner, string text, MessageBoxButton buttons) => owner != null
        ? MessageBox.Show(owner, text, "ExportFinder updates", buttons, MessageBoxImage.Information)
        : MessageBox.Show(text, "ExportFinder updates", buttons, MessageBoxImage.Information);

    private static HttpClient CreateClient()
    {
        var client = new HttpClient();
        // GitHub's API refuses requests without a User-Agent.
        client.DefaultRequestHeaders.UserAgent.ParseAdd("ExportFinder/" + CurrentText);
        return client;
    }
}
