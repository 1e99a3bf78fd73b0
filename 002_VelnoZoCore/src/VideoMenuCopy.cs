/*
 * Holds the player's fixed menu label strings as constants and groups them into arrays that set
 * which labels make up each menu and the order they appear in. The constants are the single source
 * of each label, and the arrays reuse them rather than repeating the text. TopLevel also pulls in
 * one label from CastOffer, so the top menu depends on that class as well.
 */
namespace VelnoZo.Core;

public static class VideoMenuCopy
{
    public const string FullScreen = "全屏";
    public const string Picture = "画面调节";
    public const string Order = "播放顺序";
    public const string Audio = "音轨";
    public const string Screenshot = "截图";
    public const string More = "更多";
    public const string Speed = "播放速度";
    public const string Previous = "上一个";
    public const string Next = "下一个";
    public const string Recent = "最近播放";
    public const string OpenFile = "打开文件...";
    public const string PasteLink = "粘贴链接或磁力...";
    public const string AddToPlaylist = "加入播放列表...";
    public const string OpenFolder = "打开文件夹...";
    public const string HomeShare = "打开远程连接...";
    public const string MoreSources = "更多来源";
    public const string Send = "发送";
    public const string Subtitles = "字幕";
    public const string LoadSubtitle = "加载字幕...";
    public const string OnlineSubtitle = "在线字幕...";
    public const string SubtitleTrack = "字幕轨道";
    public const string SubtitleDelay = "字幕延迟";
    public const string SubtitleSize = "字幕大小";
    public const string PlaylistToggle = "播放列表";
    public const string AbLoop = "A-B 循环";
    public const string WifiReceive = "Wi-Fi 收文件...";
    public const string LanCode = "局域网配对码...";
    public const string Settings = "设置...";
    public const string DefaultPlayer = "设置为默认播放器";
    public const string About = "关于看看播放器";
    public const string Exit = "退出";

    /// <summary>
    /// Same four labels, in the same order, as the first four items of TopLevel, so the open
    /// actions can be shown on their own or inside the full top menu.
    /// </summary>
    public static readonly string[] OpenEntries = [OpenFile, PasteLink, OpenFolder, HomeShare];
    /// <summary>
    /// Eleven entries: the four open actions, then the playback and view items, the CastOffer menu
    /// label, and finally the More item.
    /// </summary>
    public static readonly string[] TopLevel =
    [
        OpenFile, PasteLink, OpenFolder, HomeShare,
        FullScreen, Picture, Order, Audio, Screenshot, CastOffer.MenuOpen, More
    ];
    /// <summary>
    /// Items under the play order menu: previous, next and recently played.
    /// </summary>
    public static readonly string[] OrderEntries = [Previous, Next, Recent];
    /// <summary>
    /// Items under More; Subtitles is the last one here, and its own items are listed in
    /// SubtitleEntries.
    /// </summary>
    public static readonly string[] MoreEntries = [AddToPlaylist, MoreSources, Send, Subtitles];
    /// <summary>
    /// Subtitle submenu items, from loading a file through to track, delay and size settings.
    /// </summary>
    public static readonly string[] SubtitleEntries = [LoadSubtitle, OnlineSubtitle, SubtitleTrack, SubtitleDelay, SubtitleSize];
    /// <summary>
    /// Labels kept out of the menus above, from the playlist toggle through to Exit, with Exit
    /// last.
    /// </summary>
    public static readonly string[] ColdEntries =
    [
        PlaylistToggle, AbLoop, WifiReceive, LanCode, Settings, DefaultPlayer, About, Exit
    ];
}
