/*
 * Stores user settings as indented JSON in a Luma folder under the local application data
 * directory, a folder also used for Magick.NET configuration. Load always returns usable settings:
 * a missing file, unreadable file or invalid JSON gives defaults, and null lists and out-of-range
 * slideshow times are repaired. Save writes a temporary file and moves it over settings.json.
 * SavedImage records a favourite and turns it back into an ImageItem.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Luma.Models;

namespace Luma.Services;

/// <summary>用户设置。</summary>
public sealed class UserSettings
{
    public bool LightTheme { get; set; }
    public int SlideshowSeconds { get; set; } = 3;
    public bool AssociationPromptShown { get; set; }
    public List<string> AssociatedExtensions { get; set; } = [];
    public List<string> Recent { get; set; } = [];
    public List<SavedImage> Favorites { get; set; } = [];
    public string? FfmpegPath { get; set; }
}

/// <summary>已收藏的图像引用。</summary>
public sealed record SavedImage(string FilePath, string? EntryKey, long Size, DateTime Modified)
{
    /// <summary>
    /// Loose files are identified by path alone and archive entries by path and key joined with
    /// '|'.
    /// </summary>
    public string Id => EntryKey is null ? FilePath : FilePath + "|" + EntryKey;
    public ImageItem ToItem() => new()
    {
        FilePath = FilePath,
        EntryKey = EntryKey,
        Size = Size,
        Modified = Modified,
        Favorite = true,
    };
}

public static class SettingsStore
{
    public static string DataDirectory { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Luma");

    public static string SettingsPath => Path.Combine(DataDirectory, "settings.json");

    public static UserSettings Load()
    {
        try
        {
            var settings = File.Exists(SettingsPath)
                ? JsonSerializer.Deserialize<UserSettings>(File.ReadAllText(SettingsPath)) ?? new UserSettings()
                : new UserSettings();
            // JSON with an explicit null for a list overrides the initializer, so empty lists are
            // restored here.
            settings.Recent ??= [];
            settings.AssociatedExtensions ??= [];
            settings.Favorites ??= [];
            // Keeps the slideshow interval between 1 and 30 seconds: 0 becomes 1 and 60 becomes
            // 30.
            settings.SlideshowSeconds = Math.Clamp(settings.SlideshowSeconds, 1, 30);
            return settings;
        }
        catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException)
        {
            return new();
        }
    }

    public static void Save(UserSettings settings)
    {
        Directory.CreateDirectory(DataDirectory);
        var temporary = SettingsPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temporary, JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));
            // Overwriting from a complete temporary file means settings.json is replaced whole and
            // never left half-written; a failed write leaves the temporary file for the finally
            // block to delete.
            File.Move(temporary, SettingsPath, true);
        }
        finally
        {
            if (File.Exists(temporary)) { File.Delete(temporary); }
        }
    }
}
