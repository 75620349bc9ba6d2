/*
 * Stores one custom music track for the point slideshow. Import copies the chosen file into an
 * Audio folder under the roaming application data folder and records its file name in a small JSON
 * settings file. GetUploadedMusicPath reads that settings file back and resolves the name inside
 * the Audio folder. It returns null instead of throwing whenever no usable track exists.
 */
using System.IO;
using System.Text.Json;

namespace CyreDor.Application.Services;

public sealed class PointSlideshowMusicSettings
{
    public string MusicFileName { get; set; } = string.Empty;
}

public static class PointSlideshowMusicService
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
    };

    private static readonly HashSet<string> SupportedExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".mp3",
        ".wav",
        ".wma",
        ".aac",
        ".m4a",
    };

    private static string SettingsDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "CyreDor");

    private static string AudioDirectory => Path.Combine(SettingsDirectory, "Audio");

    private static string SettingsFilePath => Path.Combine(SettingsDirectory, "point-slideshow-music.json");

    public static string GetUploadedMusicPath()
    {
        try
        {
            if (!File.Exists(SettingsFilePath))
            {
                return null;
            }

            string json = File.ReadAllText(SettingsFilePath);
            PointSlideshowMusicSettings settings = JsonSerializer.Deserialize<PointSlideshowMusicSettings>(json, JsonOptions);
            if (settings == null || string.IsNullOrWhiteSpace(settings.MusicFileName))
            {
                return null;
            }

            // Only the file name part is kept, so a settings value holding a directory path still
            // resolves inside the Audio folder.
            string safeFileName = Path.GetFileName(settings.MusicFileName);
            string candidatePath = Path.Combine(AudioDirectory, safeFileName);
            // Returns null when the settings name a track whose file has since been removed.
            return File.Exists(candidatePath) ? candidatePath : null;
        }
        catch
        {
            return null;
        }
    }

    public static string ImportMusicForCurrentUser(string sourceFilePath)
    {
        if (string.IsNullOrWhiteSpace(sourceFilePath) || !File.Exists(sourceFilePath))
        {
            throw new FileNotFoundException("The selected music file could not be found.", sourceFilePath);
        }

        string extension = Path.GetExtension(sourceFilePath);
        // A file without an extension yields an empty string here and is rejected like any other
        // unsupported type.
        if (!SupportedExtensions.Contains(extension))
        {
            throw new InvalidOperationException("Please choose an MP3, WAV, WMA, AAC, or M4A audio file.");
        }

        Directory.CreateDirectory(AudioDirectory);

        const string canonicalName = "point-slideshow-custom";
        // Every earlier custom track is deleted whatever its extension, so an old .wav does not
        // linger beside a new .mp3.
        foreach (string existingFilePath in Directory.EnumerateFiles(AudioDirectory, canonicalName + ".*"))
        {
            File.Delete(existingFilePath);
        }

        // Example: importing "Song.MP3" stores "point-slideshow-custom.mp3".
        string destinationPath = Path.Combine(AudioDirectory, canonicalName + extension.ToLowerInvariant());
        File.Copy(sourceFilePath, destinationPath, overwrite: true);

        var settings = new PointSlideshowMusicSettings
        {
            MusicFileName = Path.GetFileName(destinationPath),
        };
        Directory.CreateDirectory(SettingsDirectory);
        File.WriteAllText(SettingsFilePath, JsonSerializer.Serialize(settings, JsonOptions));
        return destinationPath;
    }
}
