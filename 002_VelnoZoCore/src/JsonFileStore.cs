namespace VelnoZo.Core;

// Small helpers shared by the settings and history stores.
public static class JsonFileStore
{
    // Write to a temp file and then move it over the target so a crash or power loss
    // mid-write cannot truncate the live file. A new file is moved into place; an
    // existing one is swapped with File.Replace without keeping a backup. If the swap
    // fails the live file is still intact (it was written to the .tmp only).
    public static void WriteAtomic(string path, string contents)
    {
        // A bare file name yields an empty directory, meaning the current directory, so nothing is
        // created.
        string dir = Path.GetDirectoryName(path)!;
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);

        // A .tmp file left behind by an interrupted write is simply overwritten here.
        string tempPath = path + ".tmp";
        File.WriteAllText(tempPath, contents);
        // File.Replace requires the destination to exist, so the first save moves the temp file
        // instead.
        if (!File.Exists(path))
            File.Move(tempPath, path);
        else
            File.Replace(tempPath, path, null);
    }

    // Move a file that could not be read out of the way so the app can start with defaults and
    // save a fresh file. Without this, one corrupt settings/history file would silently keep
    // being replaced on every later save. Returns true when the move succeeded.
    public static bool TryQuarantine(string path, DateTime timestamp)
    {
        if (!File.Exists(path))
            return false;
        string suffix = timestamp.ToString("yyyyMMddHHmmss");
        string target = path + ".bad-" + suffix;
        try
        {
            // A second file quarantined within the same second would collide with the existing
            // name, and File.Move would throw and return false, so fall back to a millisecond
            // suffix.
            if (File.Exists(target))
                target = path + ".bad-" + timestamp.ToString("yyyyMMddHHmmssfff");
            File.Move(path, target);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Cannot move it (locked, read-only volume). Leave it where it is.
            return false;
        }
    }
}
