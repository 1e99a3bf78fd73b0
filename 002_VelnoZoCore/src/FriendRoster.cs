/*
 * Cleans remembered-friend rows by skipping null rows and rows with an empty trimmed user id or
 * account. It keeps the first row for each user id and stops at MaxRemembered.
 */
namespace VelnoZo.Core;

// 刚接受的朋友常有几十个。运行时可以留住完整的账号/昵称/形象，
// 但本机文件和中央接口都只管最多 MaxRemembered 个。
public static class FriendRoster
{
    public const int MaxRemembered = 50;

    /// <summary>
    /// Builds new RememberedFriend objects and leaves the input rows unchanged. Duplicates are
    /// compared ordinally after trimming, so "a1" and "A1" both stay. Returning at the cap means
    /// rows after the fiftieth kept one are never enumerated.
    /// </summary>
    public static List<RememberedFriend> Normalize(IEnumerable<RememberedFriend>? rows)
    {
        var kept = new List<RememberedFriend>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        if (rows == null)
        {
            return kept;
        }
        foreach (var row in rows)
        {
            if (row == null)
            {
                continue;
            }
            var userId = (row.UserId ?? "").Trim();
            var account = (row.Account ?? "").Trim();
            if (userId.Length == 0 || account.Length == 0 || !seen.Add(userId))
            {
                continue;
            }
            kept.Add(new RememberedFriend
            {
                UserId = userId,
                Account = account,
                Nickname = SidebarCopy.PublishNickname(row.Nickname),
                AvatarId = string.IsNullOrWhiteSpace(row.AvatarId) ? "" : row.AvatarId.Trim()
            });
            if (kept.Count == MaxRemembered)
            {
                return kept;
            }
        }
        return kept;
    }
}
