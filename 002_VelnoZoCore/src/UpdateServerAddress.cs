namespace VelnoZo.Core;

/// <summary>
/// Holds the current update base and recognizes exactly one legacy base.
/// </summary>
public static class UpdateServerAddress
{
    public const string Current = "https://updates.example/updates/";

    /// Exact base, not prefix — `:80900`, `:8091`, query/fragment forms are custom.
    public static bool IsLegacy(string? url) =>
        !string.IsNullOrWhiteSpace(url) &&
        url.Trim().TrimEnd('/').Equals("http://203.0.113.10:8090", StringComparison.OrdinalIgnoreCase);
}
