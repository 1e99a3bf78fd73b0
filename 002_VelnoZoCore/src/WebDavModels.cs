/*
 * Checks and creates the 32-character lowercase hex ids that key both the location catalog and the
 * credential store.
 */
namespace VelnoZo.Core;

public static class WebDavIds
{
    public static bool IsValid(string? id)
    {
        // Uppercase hex or hyphens fail, so "A1…" with an uppercase letter is rejected.
        if (id is null || id.Length != 32) return false;
        foreach (var c in id)
            if (c is not (>= '0' and <= '9' or >= 'a' and <= 'f')) return false;
        return true;
    }

    /// <summary>
    /// Guid format "N" gives 32 lowercase hex digits with no hyphens, which always passes IsValid.
    /// </summary>
    public static string New() => Guid.NewGuid().ToString("N");
}

public sealed class WebDavListed
{
    public string Name { get; init; } = "";
    public string RelativePath { get; init; } = "";
    public bool IsDirectory { get; init; }
    public bool IsVideo { get; init; }
}
