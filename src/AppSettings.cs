using System.Globalization;
using System.IO;
using System.Text.Json;

namespace DalsaTia;

/// <summary>
/// The user's saved choices, kept as JSON in AppDataDir. A missing or unreadable file gives the
/// defaults.
/// </summary>
public sealed class AppSettings
{
    public static string AppDataDir { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DalsaTia");

    public static string ToolsDir => Path.Combine(AppDataDir, "tools");

    public static string SettingsPath => Path.Combine(AppDataDir, "settings.json");

    public string OutputDir { get; set; } = DefaultOutputDir();
    public bool ShowExtensionPanel { get; set; } = true;
    public string UiLanguage { get; set; } = DefaultUiLanguage();
    public string Quality { get; set; } = "best";
    public string FormatMode { get; set; } = "auto";
    public string Browser { get; set; } = "auto";
    public string SubLanguage { get; set; } = "ru";
    public string SubMode { get; set; } = "manual_first";

    public static string DefaultUiLanguage()
        => CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ru" ? "ru" : "en";

    public static string DefaultOutputDir()
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "DalsaTia");

    public static AppSettings Load(string path)
    {
        try
        {
            return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path)) ?? new AppSettings();
        }
        catch
        {
            return new AppSettings();
        }
    }

    public void Save(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }
}
