/*
 * Wraps one libmpv handle for the player. The constructor sets startup options and initialises
 * mpv; after that, every public method works through mpv properties or commands on that handle.
 * Property reads fail soft and return false, 0 or null. Command throws when a command fails, while
 * TryCommand returns mpv's status for the caller to check. Dispose clears the handle first, and
 * any call after that throws ObjectDisposedException through Live.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace VelnoZo.Infrastructure;

/// <summary>
/// 播放核心：libmpv（Windows 上是程序旁边的 libmpv-2.dll）。画面画进 SetVideoHost 给的窗口句柄，
/// 其余都是 mpv 的属性和命令。libmpv 的接口本身是线程安全的。
/// </summary>
public sealed class MpvPlayerService : IDisposable
{
    private const string Library = "libmpv-2";
    /// <summary>
    /// libmpv's mpv_format codes for flag, 64-bit integer and double values, passed to the typed
    /// property calls.
    /// </summary>
    private const int FormatFlag = 3;
    private const int FormatInt64 = 4;
    private const int FormatDouble = 5;

    private static readonly string[] SubtitleExtensions = [".srt", ".ass", ".ssa", ".vtt", ".sub"];

    /// <summary>
    /// Stays zero if initialisation fails and is set to zero by Dispose; Live checks it on every
    /// call.
    /// </summary>
    private IntPtr _handle;

    public MpvPlayerService(bool hardwareDecoding)
    {
        _handle = mpv_create();
        if (_handle == IntPtr.Zero) throw new InvalidOperationException("mpv 没有创建出来。");
        // Options go in before mpv_initialize; later changes go through Set instead.
        Option("hwdec", hardwareDecoding ? "auto-safe" : "no");
        // keep-open leaves the last frame showing at end of file instead of unloading it, and idle
        // keeps mpv running with no file loaded.
        Option("keep-open", "yes");
        Option("idle", "yes");
        Option("terminal", "no");
        // mpv's default key bindings, window keyboard input and cursor handling are all off, so
        // the host window handles input.
        Option("input-default-bindings", "no");
        Option("input-vo-keyboard", "no");
        Option("input-cursor", "no");
        Option("osd-level", "1");
        Option("screenshot-format", "png");
        // 同名字幕由 TryLoadSubtitleAutomatically 挂，mpv 自己不再挂一遍。
        Option("sub-auto", "no");
        var status = mpv_initialize(_handle);
        if (status < 0)
        {
            // A handle that failed to initialise is destroyed and cleared so Live refuses any
            // further use.
            mpv_terminate_destroy(_handle);
            _handle = IntPtr.Zero;
            throw new InvalidOperationException("mpv 没有初始化：" + ErrorText(status));
        }
    }

    /// <summary>
    /// mpv draws into the native window whose handle is passed here as a decimal number.
    /// </summary>
    public void SetVideoHost(IntPtr hwnd) => Set("wid", hwnd.ToInt64().ToString(CultureInfo.InvariantCulture));

    // startPaused：接着上次的位置播，或磁力先缓一会儿，都是先停在那里。
    public void Play(string pathOrUrl, bool startPaused)
    {
        // Pause is set before loadfile so the new file opens already paused or already running;
        // replace drops the current file.
        Set("pause", startPaused ? "yes" : "no");
        Command("loadfile", pathOrUrl, "replace");
    }

    public void Pause() => Set("pause", "yes");

    public void Resume() => Set("pause", "no");

    public void Stop() => Command("stop");

    /// <summary>
    /// Playing means not paused, not idle and not at end of file; a property that can't be read
    /// counts as false.
    /// </summary>
    public bool IsPlaying() => !Flag("pause") && !Flag("idle-active") && !Flag("eof-reached");

    public bool IsPausedForCache() => Flag("paused-for-cache");

    public bool GetEofReached() => Flag("eof-reached");

    public double GetPosition() => Number("time-pos");

    public double GetDuration() => Number("duration");

    public void Seek(double seconds)
        => Command("seek", Math.Max(0, seconds).ToString("0.###", CultureInfo.InvariantCulture), "absolute");

    /// <summary>
    /// Out-of-range values are clamped, so 130 becomes 100; speed below is kept between 0.25x and
    /// 4x.
    /// </summary>
    public void SetVolume(int volume) => SetNumber("volume", Math.Clamp(volume, 0, 100));

    public int GetVolume() => (int)Math.Round(Number("volume"));

    public void SetSpeed(double speed) => SetNumber("speed", Math.Clamp(speed, 0.25, 4.0));

    public double GetSpeed() => Number("speed");

    /// <summary>
    /// Both lists read the same track-list, filtered by mpv's type name.
    /// </summary>
    public IReadOnlyList<AudioTrackInfo> GetAudioTracks() => Tracks<AudioTrackInfo>("audio");

    public IReadOnlyList<SubtitleTrackInfo> GetSubtitleTracks() => Tracks<SubtitleTrackInfo>("sub");

    public void SetAudioTrack(int id) => Set("aid", id.ToString(CultureInfo.InvariantCulture));

    // 0 或负数就是关掉字幕。
    public void SetSubtitleTrack(int id) => Set("sid", id > 0 ? id.ToString(CultureInfo.InvariantCulture) : "no");

    public bool LoadSubtitle(string path)
        => !string.IsNullOrWhiteSpace(path) && TryCommand("sub-add", path, "select") >= 0;

    // 同一个文件夹里同名的 .srt/.ass 一起挂上，不抢已经选中的轨。
    public void TryLoadSubtitleAutomatically(string mediaPath)
    {
        // Only local files that exist are handled; URLs and missing paths return at once.
        if (string.IsNullOrWhiteSpace(mediaPath) || !File.Exists(mediaPath)) return;
        var folder = Path.GetDirectoryName(Path.GetFullPath(mediaPath));
        if (folder is null) return;
        var stem = Path.GetFileNameWithoutExtension(mediaPath);
        // 刚 loadfile 时 mpv 还在换文件，这时 sub-add 会失败；等新文件开始打开。
        var until = DateTime.UtcNow.AddSeconds(3);
        while (Flag("playback-abort") && DateTime.UtcNow < until) Thread.Sleep(10);
        foreach (var file in Directory.EnumerateFiles(folder, stem + "*"))
        {
            // Every file starting with the stem is a candidate, so movie.mkv picks up both
            // movie.srt and movie.en.ass. Only subtitle extensions are kept, and auto adds each
            // track without selecting it.
            if (SubtitleExtensions.Contains(Path.GetExtension(file), StringComparer.OrdinalIgnoreCase))
                TryCommand("sub-add", file, "auto");
        }
    }

    public void SetSubtitleDelay(double seconds) => SetNumber("sub-delay", seconds);

    public double GetSubtitleDelay() => Number("sub-delay");

    public void SetAudioDelay(double seconds) => SetNumber("audio-delay", seconds);

    public double GetAudioDelay() => Number("audio-delay");

    public void SetSubtitleScale(double scale) => SetNumber("sub-scale", Math.Clamp(scale, 0.25, 4.0));

    public void ResetSubtitleScale() => SetNumber("sub-scale", 1.0);

    public void SetABLoopA(double seconds) => SetNumber("ab-loop-a", seconds);

    public void SetABLoopB(double seconds) => SetNumber("ab-loop-b", seconds);

    public void ClearABLoop()
    {
        // Both points are set to no together so no half-set loop is left behind.
        Set("ab-loop-a", "no");
        Set("ab-loop-b", "no");
    }

    // 单个循环：放完从头再来。
    public void SetLoopFile(bool on) => Set("loop-file", on ? "inf" : "no");

    public bool TakeScreenshot(string path)
    {
        var folder = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
        // Success needs both the command to succeed and the file to exist afterwards; video
        // captures the picture without subtitles or OSD.
        return TryCommand("screenshot-to-file", path, "video") >= 0 && File.Exists(path);
    }

    public void ShowText(string text, int durationMs)
        => TryCommand("show-text", text ?? "", durationMs.ToString(CultureInfo.InvariantCulture));

    // fit 适应窗口，16:9 强制比例，fill 裁边铺满，original 原始像素。
    public void SetVideoFit(string fit)
    {
        // Each mode writes all three properties, so switching undoes the previous mode: fill sets
        // panscan 1 and keeps the file's aspect, because -1 restores the file's own aspect.
        Set("video-aspect-override", fit == "16:9" ? "16:9" : "-1");
        SetNumber("panscan", fit == "fill" ? 1.0 : 0.0);
        Set("video-unscaled", fit == "original" ? "yes" : "no");
    }

    // 例如网页盘的 "Authorization: Basic …"；null 就清掉。
    public void SetHttpHeaderFields(string? header) => Set("http-header-fields", header ?? "");

    public void SetPlaybackProxy(string? proxy) => Set("http-proxy", proxy ?? "");

    public void SetNetworkTimeout(int seconds) => SetNumber("network-timeout", Math.Max(1, seconds));

    // 磁力经本机转发播放：先攒够这么多秒再开始。
    public void ArmMagnetPreroll(int seconds)
    {
        // Playback waits at the start until the cache holds the given seconds, at least 1, while
        // read-ahead is at least 20 seconds: 5 gives 5 and 20, and 30 gives 30 and 30.
        Set("cache", "yes");
        Set("cache-pause-initial", "yes");
        SetNumber("cache-pause-wait", Math.Max(1, seconds));
        SetNumber("demuxer-readahead-secs", Math.Max(seconds, 20));
    }

    public double DemuxerBufferedSeconds() => Number("demuxer-cache-duration");

    // 已经缓下来的片段，画在进度条上。
    public IEnumerable<(double Start, double End)> TryGetDemuxerCacheRanges()
    {
        // mpv reports the cache state as JSON text; missing or malformed data gives an empty list.
        var json = GetString("demuxer-cache-state");
        var ranges = new List<(double Start, double End)>();
        if (string.IsNullOrEmpty(json)) return ranges;
        try
        {
            using var document = JsonDocument.Parse(json);
            if (!document.RootElement.TryGetProperty("seekable-ranges", out var list)) return ranges;
            foreach (var range in list.EnumerateArray())
            {
                if (range.TryGetProperty("start", out var start) && range.TryGetProperty("end", out var end))
                    ranges.Add((start.GetDouble(), end.GetDouble()));
            }
        }
        catch (JsonException) { }
        catch (InvalidOperationException) { }
        return ranges;
    }

    public void Dispose()
    {
        // The field is cleared before destroying, so a second Dispose does nothing and any later
        // call throws.
        var handle = _handle;
        _handle = IntPtr.Zero;
        if (handle != IntPtr.Zero) mpv_terminate_destroy(handle);
    }

    /// <summary>
    /// The constraint lets SubtitleTrackInfo reuse AudioTrackInfo's fields. Each track is read one
    /// property at a time by index, such as track-list/2/type.
    /// </summary>
    private List<T> Tracks<T>(string type) where T : AudioTrackInfo, new()
    {
        var list = new List<T>();
        // A failed read gives 0, so no tracks are listed.
        var count = (int)Integer("track-list/count");
        for (var i = 0; i < count; i++)
        {
            var at = "track-list/" + i.ToString(CultureInfo.InvariantCulture) + "/";
            if (GetString(at + "type") != type) continue;
            list.Add(new T
            {
                Id = (int)Integer(at + "id"),
                Title = GetString(at + "title") ?? "",
                Language = GetString(at + "lang") ?? "",
                IsExternal = Flag(at + "external"),
                IsSelected = Flag(at + "selected"),
            });
        }
        return list;
    }

    private void Option(string name, string value) => mpv_set_option_string(Live(), name, value);

    private void Set(string name, string value) => mpv_set_property_string(Live(), name, value);

    private void SetNumber(string name, double value) => mpv_set_property(Live(), name, FormatDouble, ref value);

    private bool Flag(string name)
    {
        var value = 0;
        return mpv_get_property(Live(), name, FormatFlag, ref value) >= 0 && value != 0;
    }

    private long Integer(string name)
    {
        long value = 0;
        return mpv_get_property(Live(), name, FormatInt64, ref value) >= 0 ? value : 0;
    }

    private double Number(string name)
    {
        double value = 0;
        // Failed reads and non-finite values such as NaN both come back as 0.
        return mpv_get_property(Live(), name, FormatDouble, ref value) >= 0 && double.IsFinite(value) ? value : 0;
    }

    private string? GetString(string name)
    {
        var raw = mpv_get_property_string(Live(), name);
        if (raw == IntPtr.Zero) return null;
        // The string belongs to mpv, so it is copied and then freed with mpv_free.
        try { return Marshal.PtrToStringUTF8(raw); }
        finally { mpv_free(raw); }
    }

    private void Command(params string[] args)
    {
        var status = TryCommand(args);
        if (status < 0) throw new InvalidOperationException(args[0] + " 没有完成：" + ErrorText(status));
    }

    private int TryCommand(params string[] args)
    {
        var handle = Live();
        // The extra slot stays zero, because mpv_command expects a null-terminated argument array.
        var pointers = new IntPtr[args.Length + 1];
        try
        {
            for (var i = 0; i < args.Length; i++) pointers[i] = Marshal.StringToCoTaskMemUTF8(args[i]);
            return mpv_command(handle, pointers);
        }
        finally
        {
            // Frees whatever was allocated, even when a later allocation or the call itself
            // failed.
            foreach (var pointer in pointers)
                if (pointer != IntPtr.Zero) Marshal.FreeCoTaskMem(pointer);
        }
    }

    private IntPtr Live() => _handle != IntPtr.Zero ? _handle : throw new ObjectDisposedException(nameof(MpvPlayerService));

    /// <summary>
    /// Falls back to the raw number when mpv gives no text for it.
    /// </summary>
    private static string ErrorText(int status) => Marshal.PtrToStringUTF8(mpv_error_string(status)) ?? status.ToString(CultureInfo.InvariantCulture);

    [DllImport(Library)]
    private static extern IntPtr mpv_create();

    [DllImport(Library)]
    private static extern int mpv_initialize(IntPtr handle);

    [DllImport(Library)]
    private static extern void mpv_terminate_destroy(IntPtr handle);

    [DllImport(Library)]
    private static extern int mpv_set_option_string(IntPtr handle, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, [MarshalAs(UnmanagedType.LPUTF8Str)] string data);

    [DllImport(Library)]
    private static extern int mpv_set_property_string(IntPtr handle, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, [MarshalAs(UnmanagedType.LPUTF8Str)] string data);

    [DllImport(Library)]
    private static extern int mpv_set_property(IntPtr handle, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, int format, ref double data);

    [DllImport(Library)]
    private static extern int mpv_get_property(IntPtr handle, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, int format, ref double data);

    [DllImport(Library)]
    private static extern int mpv_get_property(IntPtr handle, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, int format, ref long data);

    [DllImport(Library)]
    private static extern int mpv_get_property(IntPtr handle, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, int format, ref int data);

    [DllImport(Library)]
    private static extern IntPtr mpv_get_property_string(IntPtr handle, [MarshalAs(UnmanagedType.LPUTF8Str)] string name);

    [DllImport(Library)]
    private static extern int mpv_command(IntPtr handle, IntPtr[] args);

    [DllImport(Library)]
    private static extern void mpv_free(IntPtr data);

    [DllImport(Library)]
    private static extern IntPtr mpv_error_string(int error);
}
