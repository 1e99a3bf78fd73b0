/*
 * Keeps the selected sidebar pane one of two known names.
 */
namespace VelnoZo.Core;

// 侧栏左边两格：播放列表和人。点哪格显示哪块。
public static class SidebarRail
{
    public const string PlaylistPane = "playlist";
    public const string FriendsPane = "friends";
    public const string DefaultPane = PlaylistPane;

    /// <summary>
    /// An unknown wanted pane keeps the current one if that is valid. Example: ("friends", "x")
    /// gives "friends", and ("x", "y") gives "playlist".
    /// </summary>
    public static string Select(string current, string wanted)
        => wanted is PlaylistPane or FriendsPane ? wanted : (current is PlaylistPane or FriendsPane ? current : DefaultPane);

    public static bool ShowsFriends(string pane) => pane == FriendsPane;
}
