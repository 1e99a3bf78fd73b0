/*
 * Checks avatar ids against a fixed list and turns them into image paths. TryAccept and Resolve
 * both go through TryNormalize, which trims and lowercases the id before looking it up in an
 * ordinal set. They differ on bad input: TryAccept maps blank to the default and reports an error
 * only for a non-blank unknown id, while Resolve quietly falls back to the default. RelativeUrl
 * and AbsoluteUrl build on Resolve, so they always produce a path for a listed id.
 */
namespace VelnoZo.Core;

public static class AccountAvatar
{
    /// <summary>id 里不含斜杠；浏览器里的地址要带上 PathPrefix。</summary>
    public const string DefaultId = "fluent-cat-face";
    public const string PathPrefix = "/assets/avatars/";

    public static readonly IReadOnlyList<string> Ids = new[]
    {
        "fluent-baby", "fluent-boy-default", "fluent-girl-default", "fluent-child-medium",
        "fluent-man-default", "fluent-woman-default", "fluent-man-curly-medium",
        "fluent-woman-curly-dark", "fluent-man-blonde-light", "fluent-woman-blonde-medium-light",
        "fluent-man-red-medium-dark", "fluent-woman-red-medium", "fluent-man-bald-medium-dark",
        "fluent-man-beard-medium", "fluent-old-man-light", "fluent-old-woman-medium",
        "fluent-woman-white-hair-light", "fluent-person-curly-dark", "fluent-cat-face",
        "fluent-dog-face", "fluent-rabbit", "fluent-bear", "fluent-panda", "fluent-fox",
        "fluent-tiger", "fluent-lion", "fluent-hamster", "fluent-koala", "fluent-penguin",
        "fluent-owl", "fluent-frog", "fluent-monkey", "fluent-pig", "fluent-cow-face",
        "fluent-mouse-face", "fluent-unicorn",
    };

    /// <summary>
    /// Built from Ids with ordinal comparison, so lookups are case-sensitive; callers get a
    /// case-insensitive match only by lowercasing first.
    /// </summary>
    private static readonly HashSet<string> Known = new(Ids, StringComparer.Ordinal);

    /// <summary>空值取默认头像；未知 id 不收。</summary>
    public static bool TryAccept(string? avatarId, out string id, out string? error)
    {
        var trimmed = (avatarId ?? "").Trim();
        if (trimmed.Length == 0)
        {
            id = DefaultId;
            error = null;
            return true;
        }

        return TryNormalize(trimmed, out id, out error);
    }

    /// <summary>
    /// Unlike TryNormalize, this neither trims nor lowercases, so " fluent-bear" or "Fluent-Bear"
    /// is not known here.
    /// </summary>
    public static bool IsKnown(string? avatarId) => avatarId != null && Known.Contains(avatarId);

    public static bool TryNormalize(string? avatarId, out string id, out string? error)
    {
        var trimmed = (avatarId ?? "").Trim().ToLowerInvariant();
        if (Known.Contains(trimmed))
        {
            id = trimmed;
            error = null;
            return true;
        }

        id = "";
        error = AvatarRejected;
        return false;
    }

    public static string Resolve(string? avatarId) =>
        TryNormalize(avatarId, out var id, out _) ? id : DefaultId;

    /// <summary>
    /// An unknown or null id still yields a path, for example "nope" gives
    /// "/assets/avatars/fluent-cat-face.png".
    /// </summary>
    public static string RelativeUrl(string? avatarId) => $"{PathPrefix}{Resolve(avatarId)}.png";

    public static string AbsoluteUrl(string apiBaseUrl, string? avatarId) =>
        $"{ApiBaseAddress.Resolve(apiBaseUrl)}{RelativeUrl(avatarId)}";

    /// <summary>界面短语：失败提示，头像称呼。</summary>
    public const string Avatar = "头像";
    public const string AvatarHint = "选一个喜欢的，以后也可以改。";
    public const string AvatarRejected = "请选择一个头像";
    public const string AvatarSaved = "已保存";
}
