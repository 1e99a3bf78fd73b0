using System.Diagnostics.CodeAnalysis;

namespace VelnoZo.Core;

/// <summary>一个共享里的位置：RelativePath 用 / 分隔，不带开头的 /。</summary>
public sealed class SmbTarget
{
    public string Host { get; init; } = "";
    public string Share { get; init; } = "";
    public string RelativePath { get; init; } = "";

    public string ToUnc()
    {
        // Example: host "nas", share "media" and relative path "a/b" give \\nas\media\a\b.
        var unc = @"\\" + Host + @"\" + Share;
        return RelativePath.Length == 0 ? unc : unc + @"\" + RelativePath.Replace('/', '\\');
    }

    public override string ToString() => ToUnc();
}

public sealed class SmbParsedInput
{
    public required SmbTarget Target { get; init; }
    public string Username { get; init; } = "";
    public string Password { get; init; } = "";
}

/// <summary>保存下来的共享文件夹；Folder 用 / 分隔。</summary>
public sealed class SmbShareRecord
{
    public string Id { get; set; } = "";
    public string? DisplayName { get; set; }
    public string Host { get; set; } = "";
    public string Share { get; set; } = "";
    public string Folder { get; set; } = "";

    /// <summary>
    /// The stored fields are checked again through `TryCreate` each time a target is built.
    /// </summary>
    public bool TryTarget([NotNullWhen(true)] out SmbTarget? target, out string error)
        => SmbLocation.TryCreate(Host, Share, Folder, out target, out error);
}

public static class SmbLocation
{
    public const string NeedUnc = "请写成 \\\\电脑\\共享。";
    public const string NeedShare = "请写上共享名。";

    /// <summary>
    /// A null text is treated as empty and gives false.
    /// </summary>
    public static bool IsUnc(string text) => (text ?? "").StartsWith(@"\\", StringComparison.Ordinal);

    public static bool IsVideoFile(string name) => FtpLocation.IsVideoFile(name);

    public static string CleanDisplayName(string text, string fallback) => FtpLocation.CleanDisplayName(text, fallback);

    // \\电脑\共享\文件夹，或 smb://用户:密码@电脑/共享/文件夹。
    public static bool TryParse(string text, [NotNullWhen(true)] out SmbParsedInput? parsed, out string error)
    {
        parsed = null;
        var value = (text ?? "").Trim();
        var user = "";
        var pass = "";
        string[] parts;
        if (value.StartsWith("smb://", StringComparison.OrdinalIgnoreCase))
        {
            var rest = value["smb://".Length..];
            var slash = rest.IndexOf('/');
            // The authority runs up to the first '/'; the last '@' in it ends the user info.
            var authority = slash < 0 ? rest : rest[..slash];
            var at = authority.LastIndexOf('@');
            if (at >= 0)
            {
                // The user info is unescaped, then split at its first ':'. Example: "bob:p%40ss"
                // gives user "bob" and password "p@ss".
                var info = Unescape(authority[..at]);
                var colon = info.IndexOf(':');
                user = colon < 0 ? info : info[..colon];
                pass = colon < 0 ? "" : info[(colon + 1)..];
                // What is left begins with the host.
                rest = rest[(at + 1)..];
            }
            // Each path segment is unescaped on its own after the split on '/'.
            parts = rest.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Unescape).ToArray();
        }
        else if (IsUnc(value))
        {
            // UNC input splits on either separator. Example: \\nas\media\films gives "nas",
            // "media", "films".
            parts = value.Split(['\\', '/'], StringSplitOptions.RemoveEmptyEntries);
        }
        else
        {
            error = NeedUnc;
            return false;
        }
        // Example: "\\" alone gives no parts and `NeedUnc`, while "\\nas" gives one part and
        // `NeedShare`.
        if (parts.Length == 0)
        {
            error = NeedUnc;
            return false;
        }
        if (parts.Length == 1)
        {
            error = NeedShare;
            return false;
        }
        // UNC input carries no credentials, so empty values reach this check.
        if (!TrySecret(user, pass, out user, out pass, out error))
            return false;
        // Every part after the share is joined back with '/' to form the folder.
        if (!TryCreate(parts[0], parts[1], string.Join('/', parts.Skip(2)), out var target, out error))
            return false;
        parsed = new SmbParsedInput { Target = target, Username = user, Password = pass };
        return true;
    }

    public static bool TryCreate(string host, string share, string folder, [NotNullWhen(true)] out SmbTarget? target, out string error)
    {
        target = null;
        error = "";
        // Trailing dots are trimmed. A '[' or ':' refuses the host, so bracketed addresses and
        // ports are rejected; at most 253 characters are allowed.
        var h = (host ?? "").Trim().TrimEnd('.');
        if (h.Length == 0 || h.Length > 253 || h.Contains('[') || h.Contains(':') || !IsPlain(h, @"\/@*?""<>| "))
        {
            error = "电脑名不正确。";
            return false;
        }
        var s = (share ?? "").Trim();
        // A share name has 1 to 80 characters and may not be "." or "..".
        if (s.Length == 0 || s.Length > 80 || s is "." or ".." || !IsPlain(s, @"\/:*?""<>|"))
        {
            error = "共享名不正确。";
            return false;
        }
        var segments = new List<string>();
        // Folders may use either separator, and empty segments are dropped. Each segment has at
        // most 255 characters, is not "." or "..", and is free of the listed characters.
        foreach (var raw in (folder ?? "").Split(['/', '\\'], StringSplitOptions.RemoveEmptyEntries))
        {
            var segment = raw.Trim();
            if (segment.Length == 0 || segment.Length > 255 || segment is "." or ".." || !IsPlain(segment, @":*?""<>|"))
            {
                error = "文件夹不正确。";
                return false;
            }
            segments.Add(segment);
        }
        var relative = string.Join('/', segments);
        // The rejoined path may not exceed 1024 characters.
        if (relative.Length > 1024)
        {
            error = "路径太长。";
            return false;
        }
        target = new SmbTarget { Host = h, Share = s, RelativePath = relative };
        return true;
    }

    public static bool TryChild(SmbTarget current, string name, [NotNullWhen(true)] out SmbTarget? child, out string error)
    {
        child = null;
        var segment = (name ?? "").Trim();
        // The name must be a single segment; the rest of the checks happen in `TryCreate`.
        if (segment.Length == 0 || segment.IndexOfAny(['/', '\\']) >= 0)
        {
            error = "文件夹不正确。";
            return false;
        }
        var folder = current.RelativePath.Length == 0 ? segment : current.RelativePath + "/" + segment;
        return TryCreate(current.Host, current.Share, folder, out child, out error);
    }

    // 在共享的根上没有上一层。
    public static bool TryParent(SmbTarget current, [NotNullWhen(true)] out SmbTarget? parent)
    {
        parent = null;
        if (current.RelativePath.Length == 0)
            return false;
        // Example: "a/b/c" gives "a/b", and "a" gives "", the share root.
        var slash = current.RelativePath.LastIndexOf('/');
        parent = new SmbTarget
        {
            Host = current.Host,
            Share = current.Share,
            RelativePath = slash < 0 ? "" : current.RelativePath[..slash],
        };
        return true;
    }

    public static bool TrySecret(string username, string password, out string user, out string pass, out string error)
    {
        user = (username ?? "").Trim();
        // The user name is trimmed but the password is not.
        pass = password ?? "";
        error = "";
        if (user.Length > 256 || pass.Length > 256)
        {
            error = "用户名或密码太长。";
            return false;
        }
        // CR, LF and NUL are refused in either value.
        if (user.IndexOfAny(['\r', '\n', '\0']) >= 0 || pass.IndexOfAny(['\r', '\n', '\0']) >= 0)
        {
            error = "用户名或密码里不能有换行。";
            return false;
        }
        return true;
    }

    /// <summary>
    /// Rejects any control character as well as the characters listed in `banned`.
    /// </summary>
    private static bool IsPlain(string value, string banned)
    {
        foreach (var c in value)
        {
            if (char.IsControl(c) || banned.Contains(c))
                return false;
        }
        return true;
    }

    /// <summary>
    /// If unescaping throws `UriFormatException`, the raw text is returned.
    /// </summary>
    private static string Unescape(string value)
    {
        try
        {
            return Uri.UnescapeDataString(value);
        }
        catch (UriFormatException)
        {
            return value;
        }
    }
}
