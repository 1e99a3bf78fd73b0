/*
 * Turns a server error body into a short line for the user. A JSON object yields its first string
 * field among message, error and detail. Plain single-line text is used as it is, while markup,
 * multi-line text or unreadable JSON give an empty string.
 */
using System.Text.Json;

namespace VelnoZo.Services;

public static partial class SafetyClient
{
    /// <summary>服务器错误正文里给人看的那句话：JSON 的 message/error，或者一行短文字；读不出就是 ""。</summary>
    public static string AccountFailureDetail(string responseBody)
    {
        var text = (responseBody ?? "").Trim();
        if (text.Length == 0) return "";
        if (text.StartsWith('{'))
        {
            try
            {
                using var doc = JsonDocument.Parse(text);
                // The field order sets priority: when both message and error are strings, message
                // wins.
                foreach (var name in new[] { "message", "error", "detail" })
                {
                    if (doc.RootElement.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String)
                        return Clip(value.GetString() ?? "");
                }
            }
            catch (JsonException) { }
            return "";
        }
        // Text starting with '<' is treated as markup and dropped, as is any text containing a
        // newline.
        return text.StartsWith('<') || text.Contains('\n') ? "" : Clip(text);
    }

    private static string Clip(string text)
    {
        var value = text.Trim();
        return value.Length <= 120 ? value : value[..120];
    }
}
