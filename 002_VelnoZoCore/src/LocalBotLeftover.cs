/*
 * Deletes one plugin directory under the user profile and two JSON files under the roaming
 * application-data folder. Remove resolves the three paths and passes them to RemoveAt. RemoveAt
 * deletes the directory recursively and then each file in turn. I/O and permission errors are
 * swallowed so that one failure does not stop the rest.
 */
namespace VelnoZo.Core;

/// <summary>Removes files a local bot integration left under the user profile.</summary>
public static class LocalBotLeftover
{
    public static string PluginDirectory() =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            ".grok",
            "plugins",
            "velnozo");

    public static string ControlPath() =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "VelnoZo",
            "control.json");

    public static string GatePath() =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "VelnoZo",
            "bot-gate.json");

    public static void Remove() => RemoveAt(PluginDirectory(), ControlPath(), GatePath());

    /// <summary>
    /// Takes any paths, so other locations can be targeted. The directory is always attempted
    /// first. A null files array skips only the file deletions.
    /// </summary>
    public static void RemoveAt(string pluginDirectory, params string[] files)
    {
        TryDeleteDirectory(pluginDirectory);
        if (files is null) return;
        foreach (var file in files) TryDeleteFile(file);
    }

    private static void TryDeleteDirectory(string? path)
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(path) && Directory.Exists(path))
                Directory.Delete(path, recursive: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* best effort */ }
    }

    private static void TryDeleteFile(string? path)
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* best effort */ }
    }
}
