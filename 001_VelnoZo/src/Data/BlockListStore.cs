/*
 * Keeps blocked user ids as a JSON string array, rereading the file on every query. Each Add,
 * Remove or Replace rewrites the whole array. Ids are trimmed, blank ones dropped and duplicates
 * removed by ordinal comparison both on read and on save, so matching is case-sensitive: "Ab" and
 * "ab" are two different entries.
 */
using System.IO;
using System.Text.Json;

namespace VelnoZo.Data;

/// <summary>Blocked user ids stored in %APPDATA%\VelnoZo\blocks.json.</summary>
public static class BlockListStore
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    public static string FilePath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "VelnoZo",
        "blocks.json");

    public static bool Contains(string userId) =>
        !string.IsNullOrWhiteSpace(userId) && Load().Contains(userId.Trim(), StringComparer.Ordinal);

    public static IReadOnlyList<string> Load()
    {
        // A missing file counts as an empty list.
        if (!File.Exists(FilePath)) return Array.Empty<string>();
        try
        {
            var rows = JsonSerializer.Deserialize<List<string>>(File.ReadAllText(FilePath), Options);
            if (rows is null) return Array.Empty<string>();
            // Normalizes on read as well, so a hand-edited file with padded or repeated ids still
            // yields a clean list.
            return rows.Where(row => !string.IsNullOrWhiteSpace(row)).Select(row => row.Trim()).Distinct(StringComparer.Ordinal).ToList();
        }
        catch (Exception ex) when (ex is JsonException or IOException)
        {
            // 列表文件损坏属预期边界；读失败等价"没有屏蔽任何人"。
            return Array.Empty<string>();
        }
    }

    public static void Replace(IEnumerable<string> userIds)
    {
        Save(userIds);
    }

    public static void Add(string userId)
    {
        if (string.IsNullOrWhiteSpace(userId)) return;
        var rows = Load().ToList();
        // Load already trimmed and deduplicated, so the trimmed id is appended only when no
        // ordinal match exists; Save runs regardless.
        if (!rows.Contains(userId.Trim(), StringComparer.Ordinal)) rows.Add(userId.Trim());
        Save(rows);
    }

    public static void Remove(string userId)
    {
        if (string.IsNullOrWhiteSpace(userId)) return;
        Save(Load().Where(row => !string.Equals(row, userId.Trim(), StringComparison.Ordinal)));
    }

    public static void Clear()
    {
        // Deletes the file instead of writing an empty array; Load then reads its absence as no
        // blocks. Only IOException is swallowed.
        try { if (File.Exists(FilePath)) File.Delete(FilePath); }
        catch (IOException) { }
    }

    private static void Save(IEnumerable<string> userIds)
    {
        var rows = userIds.Where(row => !string.IsNullOrWhiteSpace(row)).Select(row => row.Trim()).Distinct(StringComparer.Ordinal).ToList();
        VelnoZo.Core.JsonFileStore.WriteAtomic(FilePath, JsonSerializer.Serialize(rows, Options));
    }
}
