namespace ExportFinder.Tests;

public class GlobalSettingsTests
{
    // GlobalSettings fixes its folder on first use, so the user's config folder is pointed at a
    // temporary one before that; nobody's own settings file is touched.
    static GlobalSettingsTests()
        => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory().FullName);

    [Fact]
    public void Save_clamps_replaces_Instance_raises_Changed_and_Load_reads_it_back()
    {
        // Clone first, so the shared Instance stays unchanged until Save replaces it.
        var s = GlobalSettings.Instance.Clone();
        s.FontSize = 30;
        s.StartPath = " ";
        s.Recursive = true;
        int changed = 0;
        Action onChanged = () => changed++;
        GlobalSettings.Changed += onChanged;
        // The handler comes off in finally, so a failing Save leaves no subscriber behind for
        // other tests.
        try { s.Save(); }
        finally { GlobalSettings.Changed -= onChanged; }

        Assert.Same(s, GlobalSettings.Instance);
        Assert.Equal(1, changed);
        var loaded = GlobalSettings.Load();
        // The saved 30 comes back capped at 20, and a blank StartPath comes back as the default.
        Assert.Equal(20, loaded.FontSize);
        Assert.Equal(GlobalSettings.DefaultStartPath, loaded.StartPath);
        Assert.True(loaded.Recursive);
    }

    [Fact]
    public void A_malformed_settings_file_loads_as_defaults()
    {
        new GlobalSettings { FontSize = 14, AutoUpdate = false }.Save();
        string file = Directory.GetFiles(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME")!, "settings.json", SearchOption.AllDirectories).Single();
        File.WriteAllText(file, "{ \"FontSize\": ");

        var loaded = GlobalSettings.Load();

        // A truncated file loads as plain defaults; none of the saved values survive.
        Assert.Equal(11, loaded.FontSize);
        Assert.True(loaded.AutoUpdate);
    }
}
