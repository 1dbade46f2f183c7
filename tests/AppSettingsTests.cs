/*
 * Checks that AppSettings carries every saved choice through a file and back, and falls back to
 * defaults when the file is absent or cannot be parsed. Each test gets its own temporary folder,
 * which Dispose deletes, so no test sees another's file.
 */
using DalsaTia;
using Xunit;

namespace DalsaTia.Tests;

public sealed class AppSettingsTests : IDisposable
{
    /// <summary>
    /// The N-format Guid gives each test instance a separate folder name.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "dalsatia-tests-" + Guid.NewGuid().ToString("N"));

    private string SettingsFile => Path.Combine(_folder, "settings.json");

    public void Dispose()
    {
        // The missing-file case never creates the folder, and Directory.Delete throws on a folder
        // that does not exist.
        if (Directory.Exists(_folder))
            Directory.Delete(_folder, true);
    }

    [Fact]
    public void Saved_choices_come_back_on_load()
    {
        var settings = new AppSettings
        {
            OutputDir = Path.Combine(_folder, "out"),
            ShowExtensionPanel = false,
            UiLanguage = "en",
            Quality = "720",
            FormatMode = "h264_encode",
            Browser = "firefox",
            SubLanguage = "all",
            SubMode = "auto"
        };
        // Nothing creates _folder first, so this passes only if Save creates the folder itself.
        settings.Save(SettingsFile);

        var loaded = AppSettings.Load(SettingsFile);

        Assert.Equal(settings.OutputDir, loaded.OutputDir);
        Assert.False(loaded.ShowExtensionPanel);
        Assert.Equal("en", loaded.UiLanguage);
        Assert.Equal("720", loaded.Quality);
        Assert.Equal("h264_encode", loaded.FormatMode);
        Assert.Equal("firefox", loaded.Browser);
        Assert.Equal("all", loaded.SubLanguage);
        Assert.Equal("auto", loaded.SubMode);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("{ not json")]
    public void A_missing_or_broken_file_gives_the_defaults(string? content)
    {
        // A null case writes nothing, so Load meets no file at all; the other case writes text
        // that is not valid JSON.
        if (content is not null)
        {
            Directory.CreateDirectory(_folder);
            File.WriteAllText(SettingsFile, content);
        }

        var loaded = AppSettings.Load(SettingsFile);

        // The path and language defaults come from AppSettings' own helpers, while the other
        // defaults are fixed values.
        Assert.Equal(AppSettings.DefaultOutputDir(), loaded.OutputDir);
        Assert.Equal(AppSettings.DefaultUiLanguage(), loaded.UiLanguage);
        Assert.Equal("best", loaded.Quality);
        Assert.Equal("auto", loaded.FormatMode);
        Assert.True(loaded.ShowExtensionPanel);
    }
}
