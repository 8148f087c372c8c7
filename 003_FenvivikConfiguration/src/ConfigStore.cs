/*
 * Keeps one JSON settings file per user under local application data and converts it to and from
 * AppConfig. Load returns defaults when the file is missing, while LoadForFileOperations requires
 * a saved file. Save validates the key through PublicKeyStore, creates the project folder, then
 * replaces the file through a temporary file.
 */
using System.Text.Json;

namespace FenvivikConfiguration;

public sealed class ProjectFolderNotConfiguredException(string message) : InvalidOperationException(message);

/// <summary>Provides the single per-user configuration shared by the settings app and native relay.</summary>
public static class ConfigStore
{
    /// <summary>
    /// On Windows the default folder is under Documents; on other platforms it sits next to the
    /// configuration file's directory tree.
    /// </summary>
    public static string DefaultBasePath => OperatingSystem.IsWindows()
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Fenvivik")
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TorleMex", "Fenvivik", "Files");
    public static string ConfigPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "TorleMex", "Fenvivik", "Config.json");

    public static AppConfig Load()
    {
        if (!File.Exists(ConfigPath))
        {
            // A missing file gives an empty key, so the embedded key is used, and DefaultBasePath.
            return new();
        }

        var loaded = JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(ConfigPath))
            ?? throw new InvalidDataException(LocalizedText.InvalidConfiguration);
        // GetFullPath resolves a relative stored path against the process working directory.
        loaded.BasePath = Path.GetFullPath(loaded.BasePath);
        return loaded;
    }

    public static AppConfig LoadForFileOperations()
    {
        if (!File.Exists(ConfigPath))
        {
            // File operations must not silently fall back to DefaultBasePath when nothing was
            // saved.
            throw new ProjectFolderNotConfiguredException(LocalizedText.ProjectFolderNotConfigured);
        }
        return Load();
    }

    public static void Save(AppConfig config)
    {
        // The key is checked first, so a bad key throws before any folder or file is created.
        string publicKeyPem = PublicKeyStore.NormalizeAndValidate(config.PublicKeyPem);
        if (string.IsNullOrWhiteSpace(config.BasePath))
        {
            throw new ArgumentException(LocalizedText.BasePathRequired);
        }

        string basePath = Path.GetFullPath(config.BasePath.Trim());
        Directory.CreateDirectory(basePath);
        string configDirectory = Path.GetDirectoryName(ConfigPath)
            ?? throw new InvalidOperationException(LocalizedText.ConfigurationParentMissing);
        Directory.CreateDirectory(configDirectory);

        // The temporary file sits in the configuration directory, so the Move below is a rename
        // that replaces Config.json.
        string tempPath = Path.Combine(configDirectory, $".Config.{Guid.NewGuid():N}.tmp");
        try
        {
            var normalized = new AppConfig { PublicKeyPem = publicKeyPem, BasePath = basePath };
            File.WriteAllText(tempPath, JsonSerializer.Serialize(normalized, new JsonSerializerOptions { WriteIndented = true }));
            if (!OperatingSystem.IsWindows())
            {
                // Owner-only permissions are set before the rename, so the file is never readable
                // by others at ConfigPath.
                File.SetUnixFileMode(tempPath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            }
            File.Move(tempPath, ConfigPath, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary path no longer exists, and File.Delete does
            // nothing; after a failure it removes the leftover file.
            File.Delete(tempPath);
        }
    }
}
