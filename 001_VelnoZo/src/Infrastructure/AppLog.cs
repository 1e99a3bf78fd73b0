/*
 * Appends timestamped lines with a level to per-day log files under the local application data
 * folder. Info and Error both go through Write, which creates the directory, lets PickPath choose
 * a file, appends one line and then trims old files. Any exception along the way is swallowed.
 */
using System.IO;

namespace VelnoZo.Infrastructure;

/// <summary>Daily diagnostic log at %LOCALAPPDATA%\VelnoZo\logs.</summary>
public static class AppLog
{
    private const long MaxBytes = 2 * 1024 * 1024;
    private const int MaxFiles = 7;

    public static void Info(string message) => Write("INFO", message);

    public static void Error(string message) => Write("ERROR", message);

    public static void Write(string level, string message)
    {
        try
        {
            var directory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "VelnoZo",
                "logs");
            Directory.CreateDirectory(directory);
            var path = PickPath(directory);
            File.AppendAllText(path, DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ") + " " + level + " " + message + Environment.NewLine);
            TrimDirectory(directory);
        }
        catch
        {
            /* logging must never break playback */
        }
    }

    private static string PickPath(string directory)
    {
        // The file name uses the local date while each line's stamp is UTC, so lines written near
        // midnight can carry a different date from their file.
        var day = DateTime.Now.ToString("yyyyMMdd");
        var path = Path.Combine(directory, "player-" + day + ".log");
        // A file still under MaxBytes takes the write, so one append can push it past 2 MiB; the
        // next call then moves on to the numbered files -1, -2 and so on.
        if (!File.Exists(path) || new FileInfo(path).Length < MaxBytes) return path;
        var index = 1;
        while (true)
        {
            var next = Path.Combine(directory, "player-" + day + "-" + index + ".log");
            if (!File.Exists(next) || new FileInfo(next).Length < MaxBytes) return next;
            index++;
        }
    }

    private static void TrimDirectory(string directory)
    {
        var files = new DirectoryInfo(directory).GetFiles("player-*.log").OrderByDescending(file => file.LastWriteTimeUtc).ToList();
        // The list is sorted newest first, so the indices from MaxFiles up are the oldest files;
        // with nine files, entries 7 and 8 are deleted.
        for (var index = MaxFiles; index < files.Count; index++)
        {
            try { files[index].Delete(); } catch { /* keep scanning */ }
        }
    }
}
