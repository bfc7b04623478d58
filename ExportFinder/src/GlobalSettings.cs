/*
 * Holds the app-wide settings in one shared Instance, read from a JSON file under the roaming
 * application-data folder when the type is first used. A missing, unreadable or malformed file, or
 * one holding JSON null, falls back to defaults. Callers change a Clone and call Save. Save clamps
 * the values, writes the file, swaps Instance and raises Changed. A write failure is ignored, so
 * Instance and listeners still update for the session. Enums are written as strings and null
 * properties are omitted.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ExportFinder;

/// <summary>
/// Application settings persisted to %APPDATA%\TrueCyberInc\ExportFinder\settings.json.
/// </summary>
public sealed class GlobalSettings
{
    public const string DefaultStartPath = @"C:\Windows\System32";

    private static readonly string Dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "CyviNo", "ExportFinder");
    private static readonly string FilePath = Path.Combine(Dir, "settings.json");
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>
    /// Filled by Load when the type is first used; only Save replaces it afterwards.
    /// </summary>
    public static GlobalSettings Instance { get; private set; } = Load();

    /// <summary>Folder the app navigates to when it opens (and when Browse picks a new one).</summary>
    public string StartPath { get; set; } = DefaultStartPath;

    /// <summary>Also list DLLs in sub-folders of the start folder.</summary>
    public bool Recursive { get; set; }

    public double FontSize { get; set; } = 11;

    public bool AutoUpdate { get; set; } = true;

    public static event Action? Changed;

    public static GlobalSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                string json = File.ReadAllText(FilePath);
                var s = JsonSerializer.Deserialize<GlobalSettings>(json, JsonOpts);
                // Deserialize returns null when the file holds the JSON literal null, which falls
                // through to defaults.
                if (s != null) { s.Clamp(); return s; }
            }
        }
        catch { /* malformed settings — reset to defaults */ }
        return new GlobalSettings();
    }

    /// <summary>
    /// Keeps FontSize within 8–20 (25 becomes 20, 6 becomes 8) and puts a blank or whitespace
    /// StartPath back to the default folder.
    /// </summary>
    private void Clamp()
    {
        if (FontSize < 8) FontSize = 8;
        if (FontSize > 20) FontSize = 20;
        if (string.IsNullOrWhiteSpace(StartPath)) StartPath = DefaultStartPath;
    }

    public void Save()
    {
        Clamp();
        try
        {
            Directory.CreateDirectory(Dir);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, JsonOpts));
        }
        catch { }

        // Instance is swapped before Changed fires, so handlers that read Instance see the new
        // values.
        Instance = this;
        Changed?.Invoke();
    }

    /// <summary>
    /// Copies all four settings, so an edit made on the copy leaves the shared Instance unchanged
    /// until Save swaps it in.
    /// </summary>
    public GlobalSettings Clone() => new()
    {
        StartPath = StartPath,
        Recursive = Recursive,
        FontSize = FontSize,
        AutoUpdate = AutoUpdate,
    };
}
