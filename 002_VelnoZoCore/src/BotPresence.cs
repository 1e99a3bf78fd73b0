/*
 * Decides whether bot devices are online from their last-seen time and turns a device list into a
 * status sentence. Message orders devices by platform, keeps one label per online known platform
 * and joins them, and AccountMessage puts a fixed explanation in front of it.
 */
namespace VelnoZo.Core;

public static class BotPresence
{
    public static readonly TimeSpan OnlineWindow = TimeSpan.FromSeconds(20);

    public static bool IsKnownPlatform(string platform) =>
        platform is "windows"
            or "android"
            or "ios";

    /// <summary>
    /// MinValue means never seen. A device is online if seen within the last 20 seconds; a
    /// timestamp in the future counts as offline.
    /// </summary>
    public static bool IsOnline(DateTimeOffset lastSeenUtc, DateTimeOffset now)
    {
        if (lastSeenUtc == DateTimeOffset.MinValue)
            return false;
        var age = now - lastSeenUtc;
        return age >= TimeSpan.Zero && age <= OnlineWindow;
    }

    public static string Label(string platform) => platform switch
    {
        "windows" => "电脑",
        "android" => "安卓",
        "ios" => "iPhone",
        _ => "",
    };

    public static int PlatformOrder(string platform) => platform switch
    {
        "windows" => 0,
        "android" => 1,
        "ios" => 2,
        _ => 9,
    };

    public static string Message(IEnumerable<(string Platform, bool Online)> devices)
    {
        var labels = new List<string>();
        // OrderBy is stable, so same-platform entries keep input order; unknown platforms sort
        // last and are then dropped for having no label.
        foreach (var item in devices.OrderBy(item => PlatformOrder(item.Platform)))
        {
            if (!item.Online)
                continue;
            var label = Label(item.Platform);
            if (label.Length > 0 && !labels.Contains(label, StringComparer.Ordinal))
                labels.Add(label);
        }
        return labels.Count == 0
            ? "现在没有已打开的播放器在听指令。"
            : "当前在线的是" + Join(labels) + "。";
    }

    public static string AccountMessage(IEnumerable<(string Platform, bool Online)> devices) =>
        "可以用这把密钥控制已登录的电脑或手机播放器。" + Message(devices);

    /// <summary>
    /// Called only with at least one name; three names become "A、B和C".
    /// </summary>
    private static string Join(IReadOnlyList<string> names)
    {
        if (names.Count == 1)
            return names[0];
        if (names.Count == 2)
            return names[0] + "和" + names[1];
        var text = new System.Text.StringBuilder();
        for (var i = 0; i < names.Count; i++)
        {
            if (i > 0)
                text.Append(i == names.Count - 1 ? "和" : "、");
            text.Append(names[i]);
        }
        return text.ToString();
    }
}
