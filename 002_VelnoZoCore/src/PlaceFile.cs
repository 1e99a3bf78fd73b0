/*
 * Loads a list of `T` from one JSON file and writes it back atomically. On load it keeps only the
 * non-null items that the `valid` callback accepts. A file that is not valid JSON is moved aside
 * with `JsonFileStore.TryQuarantine`. If that move fails, or reading fails with an IO or access
 * error, the instance is marked blocked and `Write` throws instead of overwriting the file.
 */
using System.Text.Encodings.Web;
using System.Text.Json;

namespace VelnoZo.Core;

/// <summary>
/// 一类记住的位置存成一个 JSON 文件。读不懂的文件先挪到一边；挪不走就不覆盖它。
/// </summary>
internal sealed class PlaceFile<T> where T : class
{
    private readonly string _path;
    private bool _blocked;

    public PlaceFile(string path, Func<T, bool> valid)
    {
        _path = path;
        // A missing file gives an empty list and leaves writing allowed.
        if (!File.Exists(_path))
            return;
        try
        {
            var model = JsonSerializer.Deserialize<FileModel>(File.ReadAllText(_path), Options);
            foreach (var item in model?.Items ?? [])
                if (item is not null && valid(item))
                    Items.Add(item);
        }
        catch (JsonException)
        {
            Items.Clear();
            // Writing is allowed again only if the unreadable file was moved away.
            _blocked = !JsonFileStore.TryQuarantine(_path, DateTime.Now);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Items.Clear();
            _blocked = true;
        }
    }

    public List<T> Items { get; } = [];

    public void Write()
    {
        // Every write after a blocked load fails, so the unreadable file on disk stays as it was.
        if (_blocked) throw new InvalidOperationException("站点列表损坏，没有覆盖它。");
        JsonFileStore.WriteAtomic(_path, JsonSerializer.Serialize(new FileModel { Items = Items }, Options));
    }

    private static readonly JsonSerializerOptions Options =
        new() { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    private sealed class FileModel
    {
        /// <summary>
        /// The root object wraps the list in an `Items` property, and loading expects the same
        /// shape.
        /// </summary>
        public List<T> Items { get; set; } = [];
    }
}
