namespace VelnoZo.Core;

/// <summary>
/// User-facing wording for playing a file on another computer.
/// </summary>
public static class LanPlayCopy
{
    public const string NeedLogin = "先登录同一个账号";
    public const string Finding = "正在找已打开的电脑";
    public const string Offline = "电脑没开或现在连不上";

    /// <summary>The named file is not readable on the computer.</summary>
    public const string FileMissing =
    "电脑上现在读不到这个文件。请确认片子还在电脑上，并且看看播放器是打开的。";

    /// <summary>
    /// No endpoint always gives Offline. Otherwise a 404 or having reached the computer gives
    /// FileMissing, and anything else gives Offline.
    /// </summary>
    public static string AfterProbe(bool noEndpoint, int lastCode, bool reached)
    {
        if (noEndpoint)
        {
            return Offline;
        }
        if (lastCode == 404 | reached)
        {
            return FileMissing;
        }
        return Offline;
    }
}
