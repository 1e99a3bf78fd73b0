/*
 * Registers the running executable as an "Open with" handler for a fixed list of video and audio
 * extensions, all under the current user's Software\Classes. It writes a ProgID with a display
 * name, icon and open command, and an Applications entry with the same command and a
 * SupportedTypes list. It also adds the ProgID to each extension's OpenWithProgids, then tells the
 * shell that associations changed.
 */
using Microsoft.Win32;
using System.Runtime.InteropServices;

namespace VelnoZo.Infrastructure;

/// <summary>把看看播放器登记进当前用户的“打开方式”：一个 ProgID，再挂到各个视频扩展名下面。</summary>
public static class FileAssociationHelper
{
    private const string ProgId = "VelnoZo.Media";
    private const int SHCNE_ASSOCCHANGED = 0x08000000;

    private static readonly string[] Extensions =
    [
        ".mp4", ".mkv", ".avi", ".mov", ".flv", ".webm", ".ts", ".m4v", ".m2ts", ".wmv", ".mpg", ".mpeg",
        ".mp3", ".flac", ".aac", ".m4a", ".wav", ".ogg",
    ];

    public static void RegisterFileAssociations()
    {
        // Every icon path and command line below is built from this path, so a moved executable
        // needs registering again.
        var exe = Environment.ProcessPath;
        if (string.IsNullOrEmpty(exe)) throw new InvalidOperationException("找不到程序的位置。");

        using (var prog = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + ProgId))
        {
            prog.SetValue("", "看看播放器 媒体文件");
            using (var icon = prog.CreateSubKey("DefaultIcon")) icon.SetValue("", "\"" + exe + "\",0");
            // The file is passed as a quoted %1 so a path with spaces arrives as a single
            // argument.
            using (var command = prog.CreateSubKey(@"shell\open\command")) command.SetValue("", "\"" + exe + "\" \"%1\"");
        }

        using (var app = Registry.CurrentUser.CreateSubKey(@"Software\Classes\Applications\" + Path.GetFileName(exe)))
        {
            app.SetValue("FriendlyAppName", "看看播放器");
            using (var command = app.CreateSubKey(@"shell\open\command")) command.SetValue("", "\"" + exe + "\" \"%1\"");
            using var types = app.CreateSubKey("SupportedTypes");
            foreach (var extension in Extensions) types.SetValue(extension, "");
        }

        foreach (var extension in Extensions)
        {
            using var openWith = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + extension + @"\OpenWithProgids");
            // Only the value name matters here, so it is written empty with no type; the
            // extension's default value is not touched.
            openWith.SetValue(ProgId, Array.Empty<byte>(), RegistryValueKind.None);
        }

        // Tells the shell that file associations changed so the new Open with entries are picked
        // up.
        SHChangeNotify(SHCNE_ASSOCCHANGED, 0, IntPtr.Zero, IntPtr.Zero);
    }

    [DllImport("shell32.dll")]
    private static extern void SHChangeNotify(int eventId, uint flags, IntPtr item1, IntPtr item2);
}
