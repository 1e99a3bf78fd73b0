/*
 * Holds the signed-in account as a plain object that round-trips through indented JSON. TryLoad
 * builds it from the file, Save writes all six string properties back through
 * JsonFileStore.WriteAtomic, and Clear deletes the file so that the next TryLoad returns null.
 */
using System.IO;
using System.Text.Json;

namespace VelnoZo.Data;

/// <summary>这台电脑上登录着的账号，存在 %APPDATA%\VelnoZo\session.json；没有文件就是没登录。</summary>
public sealed class AccountSession
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    public static string FilePath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "VelnoZo",
        "session.json");

    public string Token { get; set; } = "";
    public string AccountId { get; set; } = "";
    public string Account { get; set; } = "";
    public string Nickname { get; set; } = "";
    public string AvatarId { get; set; } = "";
    public string LanKey { get; set; } = "";

    /// <summary>读不出来、没有登录凭据都当没登录。</summary>
    public static AccountSession? TryLoad()
    {
        if (!File.Exists(FilePath)) return null;
        try
        {
            var session = JsonSerializer.Deserialize<AccountSession>(File.ReadAllText(FilePath), Options);
            // Only Token and Account are required, so a file with a token but a blank account
            // still counts as signed out.
            return session is null || string.IsNullOrWhiteSpace(session.Token) || string.IsNullOrWhiteSpace(session.Account)
                ? null
                : session;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public void Save() => VelnoZo.Core.JsonFileStore.WriteAtomic(FilePath, JsonSerializer.Serialize(this, Options));

    public static void Clear()
    {
        // An IOException, such as one from a locked file, is swallowed, so the session file can
        // remain and load again.
        try { if (File.Exists(FilePath)) File.Delete(FilePath); }
        catch (IOException) { }
    }
}
