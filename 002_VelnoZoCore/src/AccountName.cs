/*
 * Normalises sign-in names and checks passwords. A name is accepted either as an 11-digit number
 * starting with 1, kept as typed after trimming, or as a loosely checked email address that is
 * then lowercased.
 */
using System.Text.RegularExpressions;

namespace VelnoZo.Core;

public static class AccountName
{
    private static readonly Regex Phone = new(@"^1\d{10}$", RegexOptions.CultureInvariant);

    public static bool TryNormalize(string? input, out string normalized, out string? error)
    {
        normalized = "";
        error = null;
        if (string.IsNullOrWhiteSpace(input))
        {
            error = "请输入邮箱或 11 位手机号";
            return false;
        }
        if (input.Contains('\0'))
        {
            error = "账号或密码不符合要求";
            return false;
        }

        var trimmed = input.Trim();
        // A phone number keeps its trimmed form unchanged; any other shape falls through to the
        // email check.
        if (Phone.IsMatch(trimmed))
        {
            normalized = trimmed;
            return true;
        }
        var at = trimmed.IndexOf('@');
        if (at > 0 && at == trimmed.LastIndexOf('@') && at < trimmed.Length - 1 &&
            trimmed[(at + 1)..].Contains('.'))
        {
            var lower = trimmed.ToLowerInvariant();
            if (lower.Length <= 254)
            {
                normalized = lower;
                return true;
            }
        }

        error = "请输入邮箱或 11 位手机号";
        return false;
    }

    /// <summary>
    /// Relies on TryNormalize output, where a phone number never contains @.
    /// </summary>
    public static bool IsEmail(string normalized) => normalized.Contains('@');

    public static bool IsPasswordAllowed(string? password, out string? error)
    {
        error = null;
        if (password is not null && password.Contains('\0'))
        {
            error = "账号或密码不符合要求";
            return false;
        }
        // Length counts UTF-16 chars, 8 to 64 inclusive; a null password fails here with the
        // length message.
        if (password is null || password.Length < 8 || password.Length > 64)
        {
            error = "密码需要 8 到 64 个字符";
            return false;
        }

        return true;
    }
}
