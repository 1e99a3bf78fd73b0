/*
 * Decides from a stored last-seen timestamp string whether a friend counts as online, using a
 * clock the caller passes in, and turns that boolean into the display label.
 */
namespace VelnoZo.Core;

using System.Globalization;

// 中央只存"最后看见时间"。判定与时钟都放这里，
// 服务器和测试共用同一份规则。
// 这不是安全手段，只是让对方知道你此刻在不在。
public static class FriendPresence
{
    // 比多数脚本轮询慢一点；不能太长，否则关掉 App 后还像在线。
    public const int OnlineSeconds = 90;

    /// <summary>
    /// Blank or unparseable text counts as offline. Example: seen 10:00:00 and now 10:01:30 is a 90
    /// s gap, so online; now 10:01:31 is offline. Seen 10:01:50 with now 10:00:00 falls within the
    /// 2-minute future allowance, so online.
    /// </summary>
    public static bool IsOnline(string lastSeenUtc, DateTimeOffset now)
    {
        if (string.IsNullOrWhiteSpace(lastSeenUtc))
        {
            return false;
        }
        DateTimeOffset seen;
        if (!DateTimeOffset.TryParse(
                lastSeenUtc,
                CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind,
                out seen))
        {
            return false;
        }
        seen = seen.ToUniversalTime();
        var current = now.ToUniversalTime();
        if (seen > current)
        {
            // 时间在未来：允许少许时钟偏差，超过就算离线。
            return seen - current <= TimeSpan.FromMinutes(2);
        }
        return current - seen <= TimeSpan.FromSeconds(OnlineSeconds);
    }

    public static string Mark(bool online)
    {
        return online ? "在线" : "离线";
    }
}
