/*
 * Holds the player's saved preferences, playback state, window geometry, library entries and
 * recent files, and reads and writes them as indented JSON in settings.json under the user's
 * application-data folder. Load is the entry point. With no file it writes defaults at once.
 * Otherwise it deserializes, replaces null collections, runs SettingsMigration, resets flagged
 * server addresses and fills a missing DeviceId, saving only when one of those last three steps
 * changed something. Save serializes the whole instance with the same options, so every public
 * property becomes part of the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using VelnoZo.Core;

namespace VelnoZo.Data;

/// <summary>
/// 应用程序设置数据模型，保存播放状态与播放列表。
/// </summary>
public class AppSettings
{
    /// <summary>默认 API 地址。</summary>
    public const string DefaultApiBaseUrl = "https://media-player.example";

    // ── 播放列表相关 ──

    /// <summary>播放列表：媒体文件路径的字符串列表。</summary>
    public List<string> Playlist { get; set; } = new();

    /// <summary>上次播放的媒体文件路径。</summary>
    public string LastPlayedFilePath { get; set; } = string.Empty;

    // ── 播放状态恢复 ──

    /// <summary>上次播放位置（秒）。</summary>
    public double LastPlayedPosition { get; set; }

    /// <summary>上次播放列表索引（播放列表过滤后的序号）。</summary>
    public int LastPlayedIndex { get; set; } = -1;

    // ── 音量记忆 ──

    /// <summary>上次音量（0-100）。</summary>
    public int LastVolume { get; set; } = 80;

    // ── 窗口位置/大小记忆 ──

    /// <summary>窗口左边距。</summary>
    public double WindowLeft { get; set; } = -1;

    /// <summary>窗口上边距。</summary>
    public double WindowTop { get; set; } = -1;

    /// <summary>窗口宽度。</summary>
    public double WindowWidth { get; set; } = 1100;

    /// <summary>窗口高度。</summary>
    public double WindowHeight { get; set; } = 620;

    /// <summary>窗口是否最大化（退出时保存，下次启动恢复）。</summary>
    public bool IsMaximized { get; set; }

    /// <summary>
    /// 退出时的显示器缩放倍率（DPI）。下次启动时若当前屏幕缩放倍率不同，
    /// 恢复保存的像素尺寸 / 位置会导致窗口逻辑大小错乱，需要重新套用缩放。
    /// 0 表示未知（旧版本保存的配置）。
    /// </summary>
    public int SavedAtDpi { get; set; }

    // ── 截图 ──

    /// <summary>截图保存文件夹路径。</summary>
    public string ScreenshotFolder { get; set; } = "";

    // ── License（免责声明） ──

    /// <summary>是否已同意免责声明。</summary>
    public bool HasAgreedToLicense { get; set; }

    // ── 最近打开 ──

    /// <summary>最近打开的媒体文件路径列表（最多 20 条，按时间从新到旧排序）。</summary>
    public List<string> RecentFiles { get; set; } = new();

    /// <summary>记一条最近打开：挪到最前，同一条只留一份，最多 20 条。</summary>
    public void AddRecentFile(string path)
    {
        // Null and whitespace-only paths are ignored; the trimmed text is what gets compared and
        // stored.
        var value = (path ?? "").Trim();
        if (value.Length == 0) return;
        // Guards against a list set to null, either by a caller through the setter or by a JSON
        // null.
        RecentFiles ??= new List<string>();
        // Removing case-insensitive matches before inserting moves a reopened file to the front
        // instead of duplicating it, keeping the new casing: with [b, a], adding "A" removes "a"
        // and gives [A, b].
        RecentFiles.RemoveAll(item => string.Equals(item, value, StringComparison.OrdinalIgnoreCase));
        RecentFiles.Insert(0, value);
        // Cuts the tail so at most 20 remain; with 21 entries only the single oldest item is
        // dropped.
        if (RecentFiles.Count > 20) RecentFiles.RemoveRange(20, RecentFiles.Count - 20);
    }

    // ── 更新服务器 ──

    /// <summary>更新服务器根 URL。</summary>
    public string UpdateServerUrl { get; set; } = "https://media-player.example/updates/";

    /// <summary>是否自动检测更新。</summary>
    public bool AutoCheckUpdate { get; set; } = true;

    /// <summary>上次更新检查时间（延后目的时间用）。</summary>
    public DateTime LastUpdateCheckTime { get; set; } = DateTime.MinValue;
    /// <summary>是否已向服务器上报"首次安装"；只上报一次。</summary>
    public bool InstallReported { get; set; }

    /// <summary>设备 ID。</summary>
    public string DeviceId { get; set; } = string.Empty;

    // ── 播放 ──

    /// <summary>是否启用硬件解码（关闭后改用软件解码——解码更耗 CPU，但绕开驱动级掉帧；
    /// 用于排查 4K 高码率本地视频播放不流畅的问题）。下次打开媒体时生效。</summary>
    public bool HardwareDecoding { get; set; } = true;

    /// <summary>启动时自动打开播放列表面板。</summary>
    public bool ShowPlaylistOnStartup { get; set; }

    /// <summary>是否恢复上次播放位置。</summary>
    public bool ResumePlaybackPosition { get; set; } = true;

    /// <summary>是否记忆音量。</summary>
    public bool RememberVolume { get; set; } = true;

    /// <summary>默认播放速度（打开新文件时重置）。</summary>
    public double DefaultPlaybackSpeed { get; set; } = 1.0;

    /// <summary>媒体库条目（搜刮信息）。</summary>
    public List<MediaItem> MediaItems { get; set; } = new();

    /// <summary>已移入回收站的媒体库条目。</summary>
    public List<DeletedItem> DeletedItems { get; set; } = new();

    /// <summary>播放设置里的 URL 播放开关。</summary>
    public bool EnableUrlPlayback { get; set; } = true;

    /// <summary>播放设置里的一边看一边缓存开关。</summary>
    public bool EnableWatchCache { get; set; } = true;

    /// <summary>一边看一边缓存文件夹。</summary>
    public string WatchCacheFolder { get; set; } = "";

    /// <summary>种子缓存文件夹（空 = 默认）。</summary>
    public string TorrentFolder { get; set; } = "";

    /// <summary>VIP API 根 URL（设置页「API 地址」）。</summary>
    public string ApiBaseUrl { get; set; } = DefaultApiBaseUrl;

    /// <summary>是否启用播放加速代理。</summary>
    public bool UsePlaybackProxy { get; set; }

    /// <summary>
    /// URL / 种子的播放加速代理。
    /// </summary>
    public string PlaybackProxy { get; set; } = "";

    /// <summary>
    /// 写入 JSON 时的编码器：保留 UTF-8 原字符（CJK、假名等），不写成 \uXXXX，
    /// 以便手动编辑可读、备份工具兼容。
    /// </summary>
    private static JsonSerializerOptions CreateJsonOptions() => new()
    {
        WriteIndented = true,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        // 枚举以字符串持久化（如 MediaType 写 "Movie"），与 settings.json 其他字段风格一致，便于手动编辑和备份一致性
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// This is the same location that Load and Save build inline; it is used only as the path
    /// handed to the quarantine step.
    /// </summary>
    private static readonly string SettingsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "VelnoZo",
        "settings.json");

    /// <summary>加载设置文件，不存在则返回默认值。</summary>
    public static AppSettings Load()
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VelnoZo");
        var path = Path.Combine(folder, "settings.json");
        // On first run the folder is created and defaults are written immediately, so later starts
        // take the parse path.
        if (!File.Exists(path))
        {
            Directory.CreateDirectory(folder);
            var fresh = new AppSettings();
            fresh.Save();
            return fresh;
        }

        try
        {
            var json = File.ReadAllText(path);
            // A JSON literal null deserializes to null, so it falls back to defaults instead of
            // failing later.
            var settings = JsonSerializer.Deserialize<AppSettings>(json, CreateJsonOptions()) ?? new AppSettings();

            // 旧版本字段可能不存在，确保不为 null
            settings.Playlist ??= new List<string>();
            // Properties absent from the JSON keep their initializers, so these guards matter for
            // fields written explicitly as null, which would otherwise break later list
            // operations.
            settings.MediaItems ??= new List<MediaItem>();
            settings.DeletedItems ??= new List<DeletedItem>();
            settings.RecentFiles ??= new List<string>();
            settings.PlaybackProxy ??= "";

            // 把旧版 Playlist/LastPlayedFilePath/LastPlayedPosition 迁移到 MediaItems，
            // 让启动后续恢复上次播放的部分走统一代码路径。只迁移一次。
            // 纯函数见 VelnoZo.Core.SettingsMigration，便于单元测试。
            SettingsMigration.ImportLegacyPlaylist(settings.Playlist, settings.MediaItems, settings.LastPlayedFilePath, settings.LastPlayedPosition);

            // 默认更新服务器从旧版 :8008 子域名切到域名根路径(反代到汇总 API)。只处理这个老默认值(连同不带尾斜杠的变体),用户自定义的不动。
            bool dirty = false;
            if (UpdateServerAddress.IsLegacy(settings.UpdateServerUrl))
            {
                settings.UpdateServerUrl = "https://media-player.example/updates/";
                dirty = true;
            }
            // ApiBaseUrl is reset only when ApiBaseAddress.IsStale flags it; both address rewrites
            // set dirty, so the change is persisted once rather than redone on every start.
            if (ApiBaseAddress.IsStale(settings.ApiBaseUrl))
            {
                settings.ApiBaseUrl = DefaultApiBaseUrl;
                dirty = true;
            }

            // 旧版本无 DeviceId 字段；首次已同意协议的用户补一个并落盘，避免下次启动再生成不一致的 id。
            if (settings.HasAgreedToLicense && string.IsNullOrEmpty(settings.DeviceId))
            {
                settings.DeviceId = GenerateDeviceId();
                dirty = true;
            }

            // 写回失败（文件被占用、磁盘写不进）不算损坏：这次照读到的用，下次加载再迁移。
            if (dirty)
            {
                // Only IO and access errors are swallowed here; any other exception from Save
                // reaches the outer catch and takes the quarantine path even though parsing
                // succeeded.
                try { settings.Save(); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }

            return settings;
        }
        catch
        {
            // Reached when reading, parsing or migrating throws. When TryQuarantine returns false,
            // defaults are returned without saving, so this method leaves the file at SettingsPath
            // as it is.
            if (!JsonFileStore.TryQuarantine(SettingsPath, DateTime.Now))
                return new AppSettings();

            // Once the quarantine succeeds, fresh defaults are written so the next start reads a
            // valid file.
            var recovered = new AppSettings();
            recovered.Save();
            return recovered;
        }
    }

    /// <summary>
    /// 生成设备 ID：优先使用 MachineGuid，读取失败时退回随机 GUID。
    /// </summary>
    private static string GenerateDeviceId()
    {
        try
        {
            // MachineGuid comes from the LocalMachine Cryptography key, so the id stays the same
            // for the machine; any exception or empty value falls through to a random GUID.
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            if (key is not null)
            {
                var machineGuid = key.GetValue("MachineGuid") as string;
                if (!string.IsNullOrEmpty(machineGuid))
                    return machineGuid;
            }
        }
        catch { }
        // Format "N" gives 32 hex digits with no hyphens.
        return Guid.NewGuid().ToString("N");
    }

    /// <summary>将设置保存到文件。</summary>
    public void Save()
    {
        // 已同意协议的实例在保存前兜底补一个 DeviceId（覆盖来自新同意流程但还未经过 Load 的实例）。
        if (HasAgreedToLicense && string.IsNullOrEmpty(DeviceId))
            DeviceId = GenerateDeviceId();
        // Creating the folder here lets Save work on its own without relying on Load having
        // created it.
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VelnoZo");
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, "settings.json");
        // Uses the same options Load reads with, so enum strings and unescaped non-ASCII text
        // survive the round trip.
        var json = JsonSerializer.Serialize(this, CreateJsonOptions());
        JsonFileStore.WriteAtomic(path, json);
    }
}
