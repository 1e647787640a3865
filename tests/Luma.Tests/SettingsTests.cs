/*
 * Round-trips UserSettings through SettingsStore and checks how Load handles unparseable JSON and
 * out-of-range values. These tests write the file at SettingsStore.SettingsPath itself.
 */
using Luma.Services;

namespace Luma.Tests;

public class SettingsTests
{
    [Fact]
    public void SaveThenLoadKeepsFavoritesRecentAndTheme()
    {
        var settings = new UserSettings { LightTheme = true, Recent = ["/photos"] };
        settings.Favorites.Add(new SavedImage("/photos/a.zip", "b/c.jpg", 12, new DateTime(2026, 1, 2)));
        SettingsStore.Save(settings);
        var loaded = SettingsStore.Load();
        Assert.True(loaded.LightTheme);
        Assert.Equal(["/photos"], loaded.Recent);
        // A favorite's Id joins the archive path and the entry key with a vertical bar.
        Assert.Equal("/photos/a.zip|b/c.jpg", Assert.Single(loaded.Favorites).Id);
    }

    /// <summary>
    /// Unparseable JSON falls back to the default of 3 seconds. 99 is clamped down to 30, and a
    /// null Recent list comes back empty.
    /// </summary>
    [Theory]
    [InlineData("{ not json", 3)]
    [InlineData("""{ "SlideshowSeconds": 99, "Recent": null }""", 30)]
    public void LoadFallsBackToDefaultsAndClampsSlideshow(string json, int seconds)
    {
        Directory.CreateDirectory(SettingsStore.DataDirectory);
        File.WriteAllText(SettingsStore.SettingsPath, json);
        var loaded = SettingsStore.Load();
        Assert.Equal(seconds, loaded.SlideshowSeconds);
        Assert.Empty(loaded.Recent);
    }
}
