/*
 * Creates, recognises, hashes and shortens bot API keys. Create emits the prefix plus 64 lowercase
 * hex chars from 32 random bytes, Hash gives the lowercase SHA-256 hex digest of the UTF-8 key,
 * and DisplayPrefix keeps the first 12 chars for display.
 */
using System.Security.Cryptography;
using System.Text;

namespace VelnoZo.Core;

public static class BotApiKey
{
    public const string Prefix = "kkp_";
    public const int SecretBytes = 32;
    public const int VisiblePrefixLength = 12;

    public static string Create()
    {
        var bytes = RandomNumberGenerator.GetBytes(SecretBytes);
        return Prefix + Convert.ToHexString(bytes).ToLowerInvariant();
    }

    public static bool LooksLikeKey(string? value)
    {
        var text = (value ?? "").Trim();
        // Accepts 16 to 124 hex chars after the prefix in either case, so keys shorter or longer
        // than Create makes still pass.
        if (!text.StartsWith(Prefix, StringComparison.Ordinal) || text.Length < Prefix.Length + 16 || text.Length > 128)
            return false;
        for (var i = Prefix.Length; i < text.Length; i++)
        {
            var c = text[i];
            var hex = c >= '0' && c <= '9' || c >= 'a' && c <= 'f' || c >= 'A' && c <= 'F';
            if (!hex)
                return false;
        }
        return true;
    }

    public static string Hash(string key) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key))).ToLowerInvariant();

    /// <summary>
    /// With the 4-char prefix, the 12 visible chars are the prefix and the first 8 hex digits.
    /// </summary>
    public static string DisplayPrefix(string key)
    {
        var text = (key ?? "").Trim();
        return text.Length <= VisiblePrefixLength ? text : text[..VisiblePrefixLength];
    }
}
