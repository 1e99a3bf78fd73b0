/*
 * Turns a video's name, path or bytes into subtitle search input, and turns search responses and
 * downloads back into subtitle data, without doing any UI or network work itself. ParseQuery
 * cleans a display name or source file name into search text plus an optional season and episode,
 * while NormalizeHash and TryHash supply a 16-hex-digit video hash. SearchPasses, HouseSearchPath
 * and UpstreamSearchQuery combine these into ordered request strings. TryParseCatalog and
 * ParseUpstream read two JSON shapes into OnlineSubtitleHit rows, and Order ranks them. Unpack
 * then checks a downloaded body through gzip, zip, format and MaxBytes checks, and CacheFileName
 * names the file to save. The only shared state is read-only static tables, so calls need no
 * particular order.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.Json;

namespace VelnoZo.Core;

// 网络字幕搜索的纯逻辑：搜索词整理、结果排序、文件格式、视频 hash
// 与 .gz/.zip 解包。界面与网络只从这里取结论，不各写一遍。
public static class OnlineSubtitle
{
    public const string NotEnabled = "暂时找不到在线字幕，稍后再试";
    public const string Offline = "网络不好，稍后再试";
    public const string NoResults = "没有找到字幕";
    public const string BadFormat = "这个字幕格式不支持";
    public const string NeedQuery = "先填片名或文件名";
    public const string SourceName = "OpenSubtitles";
    /// <summary>
    /// Byte cap applied separately to the raw download body, to gzip output and to each zip entry,
    /// both its declared size and the bytes actually read.
    /// </summary>
    public const int MaxBytes = 2_000_000;
    /// <summary>
    /// Each hash window is read in 8-byte steps, so 65536 bytes give 8192 little-endian values per
    /// window.
    /// </summary>
    public const int HashWindow = 65536;

    /// <summary>
    /// Extensions are matched in lowercase, and FormatOf only returns one of these entries.
    /// StripExtension also uses this list to drop a subtitle suffix.
    /// </summary>
    public static readonly string[] Formats = ["srt", "ass", "ssa", "vtt", "sub"];

    // 视频后缀：文件名先剥掉它，再找 SxxExx 集数。
    static readonly string[] VideoExtensions =
        [".mp4", ".mkv", ".avi", ".mov", ".flv", ".webm", ".ts", ".m4v", ".m2ts",
            ".wmv", ".mpg", ".mpeg"];

    // 泛称不当搜索词，退回下一线索（源地址的文件名）。
    static readonly HashSet<string> GenericNames =
        new(["本地文件", "当前片子"], StringComparer.Ordinal);

    // 清晰度、来源、编码、音轨与发布平台这类词对搜索没用，整理搜索词时剔除。
    static readonly HashSet<string> NoiseTokens = new(
        [
            "360p", "480p", "540p", "576p", "720p", "1080p", "1440p", "2160p",
            "4k", "8k", "uhd",
            "web", "webrip", "webdl", "web-dl", "bluray", "blu-ray", "bdrip",
            "brrip", "dvdrip", "hdtv", "hdrip", "remux",
            "h264", "h265", "x264", "x265", "hevc", "avc", "xvid", "divx",
            "10bit", "8bit", "hdr", "sdr",
            "aac", "ac3", "eac3", "dts", "truehd",
            "nf", "amzn", "dsnp", "hmax", "atvp",
        ],
        StringComparer.OrdinalIgnoreCase);

    // 语言偏序：中文优先，英文次之，其余语言排最后。
    public static int LanguageRank(string language)
    {
        // A missing or blank language falls into the last rank rather than failing.
        if (string.IsNullOrWhiteSpace(language))
        {
            return 2;
        }
        // Underscores become hyphens, so "zh_TW" is read as "zh-tw" and ranks 0 through the "zh-"
        // prefix test.
        var code = language.Trim().ToLowerInvariant().Replace('_', '-');
        if (code is "zh" or "zho" or "chi" or "cn" or "chinese"
            || code.StartsWith("zh-", StringComparison.Ordinal))
        {
            return 0;
        }
        if (code is "en" or "eng" or "english"
            || code.StartsWith("en-", StringComparison.Ordinal))
        {
            return 1;
        }
        return 2;
    }

    // 排序：语言 → hash 命中 → 下载次数 → fileId（保证同输入同输出），最多留 40 条。
    public static IReadOnlyList<OnlineSubtitleHit> Order(
        IEnumerable<OnlineSubtitleHit> hits) => hits
            .OrderBy(hit => LanguageRank(hit.Language))
            .ThenByDescending(hit => hit.HashMatch)
            .ThenByDescending(hit => hit.Downloads)
            .ThenBy(hit => hit.FileId, StringComparer.Ordinal)
            .Take(40)
            .ToList();

    // 搜索词：显示名优先，显示名为空或是泛称时退回源地址的最后一节。
    public static string BuildQuery(string? displayName, string? source)
        => ParseQuery(displayName, source).Text;

    // 搜索词与系列集数：搜索用搜索词、API 过滤用集数，维度不同所以并列。
    // displayName 优先；退化时再拆源地址最后一节。
    public static OnlineSubtitleQuery ParseQuery(string? displayName, string? source = null)
    {
        // The generic-name test runs on the cleaned text. When it falls back, any season and
        // episode parsed from the display name are dropped along with it.
        var label = ParseLabel(displayName);
        if (label.Text.Length > 0 && !GenericNames.Contains(label.Text))
        {
            return label;
        }
        return ParseLabel(FileName(source));
    }

    // 请求路径。只拼查询串，发送放在纯逻辑之外，方便单测锁定形状。
    public static string HouseSearchPath(string query, string? movieHash, int? season, int? episode)
    {
        // Parameters keep a fixed order here (q, movieHash, season, episode) and the query keeps
        // its case, unlike UpstreamSearchQuery.
        var path = "/api/subtitles/search?q=" + Uri.EscapeDataString(query);
        // A hash that fails NormalizeHash is left out of the path entirely instead of being sent
        // malformed.
        var hash = NormalizeHash(movieHash);
        if (hash is not null)
        {
            path += "&movieHash=" + Uri.EscapeDataString(hash);
        }
        // Season and episode are added only as a pair and only inside TryEpisode's ranges.
        if (TryEpisode(season, episode, out var seasonNumber, out var episodeNumber))
        {
            path += "&season=" + seasonNumber.ToString(CultureInfo.InvariantCulture);
            path += "&episode=" + episodeNumber.ToString(CultureInfo.InvariantCulture);
        }
        return path;
    }

    // OpenSubtitles /subtitles 的查询串：参数按字典序排好，同输入同输出。
    public static string UpstreamSearchQuery(string query, string? movieHash, int? season, int? episode)
    {
        // The languages value is percent-escaped as a whole, so its commas are sent escaped.
        var items = new List<string>
        {
            "languages=" + Uri.EscapeDataString("en,zh,zh-cn,zh-tw"),
            "query=" + Uri.EscapeDataString(query.ToLowerInvariant()),
        };
        var hash = NormalizeHash(movieHash);
        if (hash is not null)
        {
            items.Add("moviehash=" + Uri.EscapeDataString(hash));
        }
        if (TryEpisode(season, episode, out var seasonNumber, out var episodeNumber))
        {
            items.Add("season_number=" + seasonNumber.ToString(CultureInfo.InvariantCulture));
            items.Add("episode_number=" + episodeNumber.ToString(CultureInfo.InvariantCulture));
        }
        // Ordinal sort of whole "key=value" strings. Because the keys differ in their first
        // letters, the order is episode_number, languages, moviehash, query, season_number.
        items.Sort(StringComparer.Ordinal);
        return string.Join("&", items);
    }

    // 同一题最多搜四回，最窄在前：hash + 集数 → hash → 搜索词 + 集数 → 搜索词。
    // 重复的回合只留一次。
    public static IReadOnlyList<SubtitleSearchPass> SearchPasses(string? movieHash, int? season, int? episode)
    {
        var hash = NormalizeHash(movieHash);
        // Invalid or half-given season and episode count as no episode, so s and e are either both
        // set or both null.
        var hasEpisode = TryEpisode(season, episode, out var seasonNumber, out var episodeNumber);
        var s = hasEpisode ? seasonNumber : (int?)null;
        var e = hasEpisode ? episodeNumber : (int?)null;
        var passes = new List<SubtitleSearchPass>(4);
        // Linear duplicate check is enough because the list never holds more than four passes.
        static void Add(string? passHash, int? passSeason, int? passEpisode, List<SubtitleSearchPass> list)
        {
            foreach (var existing in list)
            {
                if (existing.Hash == passHash && existing.Season == passSeason && existing.Episode == passEpisode)
                {
                    return;
                }
            }
            list.Add(new SubtitleSearchPass(passHash, passSeason, passEpisode));
        }
        // With hash h and S1E2 the passes are (h,1,2), (h,-,-), (-,1,2), (-,-,-). With only a hash
        // they are (h,-,-) and (-,-,-). With only an episode they are (-,1,2) and (-,-,-). With
        // neither, the second (-,-,-) is a duplicate and one pass remains.
        Add(hash, s, e, passes);
        if (hash is not null && hasEpisode)
        {
            Add(hash, null, null, passes);
        }
        Add(null, s, e, passes);
        if (hasEpisode)
        {
            Add(null, null, null, passes);
        }
        return passes;
    }

    // 扩展名里的格式；不认识的格式一律不下载。
    public static string? FormatOf(string? fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName))
        {
            return null;
        }
        // URL 风格文件名可能带查询参数或锚点；扩展名判断前必须裁掉。
        var path = fileName.Trim();
        var cut = path.IndexOfAny(['?', '#']);
        if (cut >= 0)
        {
            path = path[..cut];
        }
        path = FileName(path);
        var dot = path.LastIndexOf('.');
        // Rejects names with no dot, a leading dot only (".srt") or a trailing dot ("name.").
        if (dot <= 0 || dot == path.Length - 1)
        {
            return null;
        }
        var extension = path[(dot + 1)..].ToLowerInvariant();
        foreach (var format in Formats)
        {
            if (extension == format)
            {
                return extension;
            }
        }
        return null;
    }

    // 文件编号必须是纯数字，最多十八位且大于零。
    public static bool TryFileId(string? value, out long id)
    {
        id = 0;
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }
        var text = value.Trim();
        // Eighteen digits always fit in a long, so TryParse cannot overflow. The id > 0 test then
        // rejects "0" and "000", while leading zeros such as "007" parse as 7.
        if (text.Length == 0 || text.Length > 18 || !text.All(char.IsAsciiDigit))
        {
            return false;
        }
        return long.TryParse(
            text,
            NumberStyles.None,
            CultureInfo.InvariantCulture,
            out id) && id > 0;
    }

    // 视频 hash 必须是 16 位十六进制；不合规就当没有。
    public static string? NormalizeHash(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }
        var text = value.Trim().ToLowerInvariant();
        // Uppercase hex is accepted and returned lowercased, the same form TryHash produces with
        // "x16".
        return text.Length == 16 && text.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f')
            ? text
            : null;
    }

    // 视频 hash：首尾各一个 65536 字节窗口，按 64 位小端整数逐个相加。
    // 文件太小（不足 128 KB）或读不出整窗就给 null。
    public static string? TryHash(Stream stream, long length)
    {
        // Both windows need at least 131072 bytes, so they never overlap. The seek positions come
        // from the length argument, not from stream.Length.
        if (stream is null || !stream.CanRead || !stream.CanSeek
            || length < 2L * HashWindow)
        {
            return null;
        }
        // 起始值是文件长度。
        var hash = (ulong)length;
        // The first window must be read from the start, because the stream may be positioned
        // elsewhere on entry.
        stream.Seek(0, SeekOrigin.Begin);
        if (!AddWindow(stream, ref hash))
        {
            return null;
        }
        stream.Seek(length - HashWindow, SeekOrigin.Begin);
        if (!AddWindow(stream, ref hash))
        {
            return null;
        }
        // "x16" pads to exactly 16 lowercase hex digits, so the result always passes
        // NormalizeHash.
        return hash.ToString("x16", CultureInfo.InvariantCulture);
    }

    // 本地视频的 hash。远程地址、播放列表与网络共享路径不算；
    // 任何读不顺都给 null，绝不让一次 hash 失败把这次搜索撞崩。
    public static string? TryHashFile(string? path)
    {
        // Paths that SidecarSubtitle.IsRemoteOrPlaylist flags are never opened.
        if (string.IsNullOrWhiteSpace(path) || SidecarSubtitle.IsRemoteOrPlaylist(path))
        {
            return null;
        }
        // Paths starting with two slashes of either kind are treated as network shares and skipped
        // before any file access.
        if (path.StartsWith(@"\\", StringComparison.Ordinal)
            || path.StartsWith("//", StringComparison.Ordinal))
        {
            return null;
        }
        try
        {
            // FileShare.ReadWrite lets the video be hashed while another process still has it open
            // for writing.
            using var stream = new FileStream(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite);
            return TryHash(stream, stream.Length);
        }
        catch (Exception error)
            when (error is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    // 下载落盘用的本地文件名：十八位以内的文件编号、缩短过的名字、格式。
    // 名字只留字母数字、空格、-._ 与非 ASCII 字符，空了就用 subtitle，最长 40 字符。
    public static string CacheFileName(string? fileId, string? fileName)
    {
        // Unsupported or missing names still get a file, saved as ".srt".
        var format = FormatOf(fileName) ?? "srt";
        // FileName runs both before and after stripping the extension, so the name is reduced to
        // its last segment whichever separator it used.
        var display = FileName(Path.GetFileNameWithoutExtension(FileName(fileName)));
        var kept = new StringBuilder();
        foreach (var c in display)
        {
            // Example: "My Show [x].srt" keeps "My Show x", since brackets are neither letters,
            // digits nor listed punctuation.
            if (char.IsLetterOrDigit(c) || c is ' ' or '-' or '.' or '_' || c > 127)
            {
                kept.Append(c);
            }
        }
        var readable = kept.ToString().Trim();
        if (readable.Length == 0)
        {
            readable = "subtitle";
        }
        if (readable.Length > 40)
        {
            readable = readable[..40].Trim();
        }
        // Only ASCII digits from fileId are kept, at most 18. A null fileId and null fileName
        // therefore give "0-subtitle.srt".
        var id = new string((fileId ?? "").Where(char.IsAsciiDigit).Take(18).ToArray());
        if (id.Length == 0)
        {
            id = "0";
        }
        return id + "-" + readable + "." + format;
    }

    // 服务成功响应：{ "message": "", "items": [ {...} ] }。
    // JSON 解不开给 false；没有 items 数组时照样成功，只是没有条目。
    public static bool TryParseCatalog(
        string json,
        out string message,
        out IReadOnlyList<OnlineSubtitleHit> items)
    {
        message = "";
        items = Array.Empty<OnlineSubtitleHit>();
        if (string.IsNullOrWhiteSpace(json))
        {
            return false;
        }
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            message = ReadString(root, "message");
            // Items stay in response order here. Unlike ParseUpstream, this method does not pass
            // them through Order.
            if (!root.TryGetProperty("items", out var array) || array.ValueKind != JsonValueKind.Array)
            {
                items = Array.Empty<OnlineSubtitleHit>();
                return true;
            }
            var hits = new List<OnlineSubtitleHit>();
            foreach (var item in array.EnumerateArray())
            {
                // An item is dropped when it has no usable fileId or when its fileName has no
                // supported extension.
                if (item.ValueKind != JsonValueKind.Object || !TryReadId(item, "fileId", out var id))
                {
                    continue;
                }
                var fileName = ReadString(item, "fileName");
                var format = FormatOf(fileName);
                if (format is null)
                {
                    continue;
                }
                var downloads = 0;
                // A downloads value that is absent or does not fit an Int32 counts as 0.
                if (item.TryGetProperty("downloads", out var down) && down.TryGetInt32(out var count))
                {
                    downloads = count;
                }
                // Only a literal JSON true counts as a hash match, so strings like "true" and the
                // number 1 do not.
                var hashMatch = item.TryGetProperty("hashMatch", out var matchElement)
                    && matchElement.ValueKind == JsonValueKind.True;
                hits.Add(new OnlineSubtitleHit(
                    id,
                    ReadString(item, "language"),
                    ReadString(item, "title"),
                    ReadString(item, "release"),
                    ReadString(item, "source"),
                    downloads,
                    fileName,
                    format,
                    hashMatch));
            }
            items = hits;
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    // OpenSubtitles 原样响应：字幕在 attributes.files 里。剧名先试
    // feature_details 三个字段再退到 release，都空时取文件名。
    public static IReadOnlyList<OnlineSubtitleHit> ParseUpstream(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return Array.Empty<OnlineSubtitleHit>();
        }
        using var document = JsonDocument.Parse(json);
        if (!document.RootElement.TryGetProperty("data", out var data)
            || data.ValueKind != JsonValueKind.Array)
        {
            return Array.Empty<OnlineSubtitleHit>();
        }
        var hits = new List<OnlineSubtitleHit>();
        foreach (var item in data.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object)
            {
                continue;
            }
            // When there is no attributes object, the item itself is read for every attribute
            // field.
            var attributes = item.TryGetProperty("attributes", out var nested)
                && nested.ValueKind == JsonValueKind.Object
            ? nested
            : item;
            // 匹配标记在 attributes 或外层任一处为真都算。
            var hashMatch = ReadBool(attributes, "moviehash_match") || ReadBool(item, "moviehash_match");
            var language = ReadString(attributes, "language");
            var downloads = ReadInt(attributes, "download_count");
            // Example: with no feature_details, a release of "Foo.2016" becomes the title. With
            // neither, the title comes from each file name in the loop below.
            var title = FirstText(
                ReadNested(attributes, "feature_details", "movie_name"),
                ReadNested(attributes, "feature_details", "title"),
                ReadNested(attributes, "feature_details", "parent_title"),
                ReadString(attributes, "release"));
            var release = ReadString(attributes, "release");
            if (!attributes.TryGetProperty("files", out var files) || files.ValueKind != JsonValueKind.Array)
            {
                continue;
            }
            // Each file in the entry becomes its own hit, sharing the entry's language, downloads,
            // title and release.
            foreach (var file in files.EnumerateArray())
            {
                // TryKeepSubtitleFile adds ".srt" to file names that have no extension and drops
                // names with an unsupported one.
                if (!TryReadId(file, "file_id", out var id)
                    || !TryKeepSubtitleFile(ReadString(file, "file_name"), out var fileName, out var format))
                {
                    continue;
                }
                var parsedTitle = title.Length > 0 ? title : Path.GetFileNameWithoutExtension(fileName);
                hits.Add(new OnlineSubtitleHit(
                    id,
                    language,
                    parsedTitle,
                    release,
                    SourceName,
                    downloads,
                    fileName,
                    format,
                    hashMatch || ReadBool(file, "moviehash_match")));
            }
        }
        // Upstream hits are ranked and cut to 40 here, so callers receive them already ordered.
        return Order(hits);
    }

    // .zip/.gz 解包 + 字幕后缀校验 + 2 MB 上限。解不开或不是字幕就给 Fail，
    // 不报错：解失败等于这一条没下着。
    public static UnpackedSubtitle Unpack(byte[]? body, string? declaredName)
    {
        if (body is null || body.Length == 0 || body.Length > MaxBytes)
        {
            // The tooLarge flag is set only when the body exists and exceeds MaxBytes. A null or
            // empty body fails without it.
            return UnpackedSubtitle.Fail(body is not null && body.Length > MaxBytes);
        }
        var payload = body;
        if (IsGzip(payload))
        {
            if (!TryGunzip(payload, out var plain))
            {
                return UnpackedSubtitle.Fail(tooLarge: true);
            }
            payload = plain;
        }
        // Zip detection runs on the gzip output as well, so a gzipped zip is unpacked in both
        // steps.
        if (IsZip(payload))
        {
            return UnpackZip(payload);
        }
        // Example: for "Arrival.2016.srt.gz", FormatOf gives null because "gz" is not listed. The
        // stripped name "Arrival.2016.srt" then gives "srt".
        var format = FormatOf(declaredName) ?? FormatOf(StripGzipName(declaredName));
        if (format is null)
        {
            return UnpackedSubtitle.Fail();
        }
        // The declared name is kept only when its own extension gave the format. In the ".srt.gz"
        // case the file is named "subtitle." plus the format.
        var name = format == FormatOf(declaredName) ? FileName(declaredName) : ("subtitle." + format);
        return UnpackedSubtitle.Success(payload, name);
    }

    /// <summary>
    /// Returns the first entry, in archive order, that passes the size, extension and name checks
    /// and is non-empty. Later entries are never looked at.
    /// </summary>
    static UnpackedSubtitle UnpackZip(byte[] payload)
    {
        try
        {
            using var source = new MemoryStream(payload, writable: false);
            using var zip = new ZipArchive(source, ZipArchiveMode.Read, leaveOpen: false);
            foreach (var entry in zip.Entries)
            {
                // The declared entry size is checked first. The read loop below caps the bytes
                // actually read, because the declared size need not match the data.
                if (entry.Length < 0 || entry.Length > MaxBytes || FormatOf(entry.FullName) is null)
                {
                    continue;
                }
                // Any entry name containing "..", after backslashes become slashes, is skipped
                // rather than unpacked.
                if (entry.FullName.Replace('\\', '/').Contains("..", StringComparison.Ordinal))
                {
                    continue;
                }
                using var stream = entry.Open();
                using var buffer = new MemoryStream();
                var chunk = new byte[8192];
                int read;
                while ((read = stream.Read(chunk, 0, chunk.Length)) > 0)
                {
                    if (buffer.Length + read > MaxBytes)
                    {
                        // An entry that grows past MaxBytes while being read fails the whole
                        // unpack instead of moving on to the next entry.
                        return UnpackedSubtitle.Fail(tooLarge: true);
                    }
                    buffer.Write(chunk, 0, read);
                }
                if (buffer.Length == 0)
                {
                    continue;
                }
                // Only the last path segment of the entry name is returned.
                return UnpackedSubtitle.Success(buffer.ToArray(), FileName(entry.FullName));
            }
        }
        catch (Exception error) when (error is InvalidDataException or IOException)
        {
            return UnpackedSubtitle.Fail();
        }
        return UnpackedSubtitle.Fail();
    }

    /// <summary>
    /// Reads in 8 KB chunks and stops as soon as the total would exceed MaxBytes, so decompressed
    /// output is capped as well as the download.
    /// </summary>
    static bool TryGunzip(byte[] payload, out byte[] plain)
    {
        plain = Array.Empty<byte>();
        try
        {
            using var source = new MemoryStream(payload, writable: false);
            using var gzip = new GZipStream(source, CompressionMode.Decompress);
            using var buffer = new MemoryStream();
            var chunk = new byte[8192];
            int read;
            while ((read = gzip.Read(chunk, 0, chunk.Length)) > 0)
            {
                if (buffer.Length + read > MaxBytes)
                {
                    return false;
                }
                buffer.Write(chunk, 0, read);
            }
            // Gzip data that decompresses to nothing counts as failure.
            if (buffer.Length == 0)
            {
                return false;
            }
            plain = buffer.ToArray();
            return true;
        }
        catch (Exception error) when (error is InvalidDataException or IOException)
        {
            return false;
        }
    }

    /// <summary>
    /// Stream.Read may return fewer bytes than asked, so the loop keeps reading until the
    /// 65536-byte buffer is full. It gives false if the stream ends first.
    /// </summary>
    static bool AddWindow(Stream stream, ref ulong hash)
    {
        var buffer = new byte[HashWindow];
        var got = 0;
        while (got < buffer.Length)
        {
            var read = stream.Read(buffer, got, buffer.Length - got);
            if (read <= 0)
            {
                return false;
            }
            got += read;
        }
        for (var offset = 0; offset < buffer.Length; offset += 8)
        {
            hash += BinaryPrimitives.ReadUInt64LittleEndian(buffer.AsSpan(offset, 8));
        }
        return true;
    }

    /// <summary>
    /// Requires at least three bytes, then checks the two leading signature bytes.
    /// </summary>
    static bool IsGzip(byte[] body) =>
        body.Length > 2 && body[0] == 0x1F && body[1] == 0x8B;

    /// <summary>
    /// Requires at least five bytes. The third byte may be any one of three listed values.
    /// </summary>
    static bool IsZip(byte[] body) =>
        body.Length > 4 && body[0] == 0x50 && body[1] == 0x4B
        && (body[2] == 3 || body[2] == 5 || body[2] == 7);

    /// <summary>
    /// Steps in order: last path segment, cut at ? or #, drop bracket groups, drop a video or
    /// subtitle extension, cut at SxxExx, clean words, then cap at 80 characters.
    /// </summary>
    static OnlineSubtitleQuery ParseLabel(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return new OnlineSubtitleQuery("");
        }
        var name = FileName(value.Trim());
        var cut = name.IndexOfAny(['?', '#']);
        if (cut >= 0)
        {
            name = name[..cut];
        }
        name = StripBracketGroups(name);
        name = StripExtension(name);
        // 找到系列集数时，只留它前面的部分当片名。
        int? season = null;
        int? episode = null;
        // Example: "[Grp] Show.Name.S01E02.1080p.mkv" loses "[Grp]" and ".mkv", then cuts at
        // "S01E02", giving text "Show Name" with season 1 and episode 2.
        if (TryCutEpisode(name, out var seasonNumber, out var episodeNumber, out var head))
        {
            season = seasonNumber;
            episode = episodeNumber;
            name = head;
        }
        var text = CleanWords(name);
        if (text.Length > 80)
        {
            text = text[..80].Trim();
        }
        return new OnlineSubtitleQuery(text, season, episode);
    }

    // 点与下划线按空格算（Blender.Cloud.全教程.mkv），容器后缀已被剥掉了。
    static string CleanWords(string text)
    {
        var builder = new StringBuilder(text.Length);
        var blank = false;
        foreach (var raw in text)
        {
            if (char.IsControl(raw))
            {
                continue;
            }
            // Leading whitespace is skipped because nothing has been appended yet, and runs of
            // blanks collapse to one space, so splitting on ' ' gives clean tokens.
            var c = raw is '.' or '_' ? ' ' : raw;
            if (char.IsWhiteSpace(c))
            {
                if (builder.Length > 0 && !blank)
                {
                    builder.Append(' ');
                    blank = true;
                }
                continue;
            }
            blank = false;
            builder.Append(c);
        }
        // Example: "Movie 2016 1080p WEB-DL" keeps "Movie 2016". Hyphens are not separators, so
        // "WEB-DL" is matched whole against NoiseTokens.
        var kept = new List<string>();
        foreach (var token in builder.ToString().Trim().Split(' '))
        {
            if (token.Length != 0 && !IsNoise(token))
            {
                kept.Add(token);
            }
        }
        return string.Join(' ', kept);
    }

    static bool IsNoise(string token)
    {
        if (NoiseTokens.Contains(token))
        {
            return true;
        }
        // A token with exactly one inner hyphen, such as "x264-GRP", counts as noise when the head
        // is a noise word and the tail is 2–20 ASCII letters or digits.
        var dash = token.IndexOf('-');
        if (dash <= 0 || dash != token.LastIndexOf('-') || dash >= token.Length - 1)
        {
            return false;
        }
        var headOk = NoiseTokens.Contains(token[..dash]);
        var tail = token[(dash + 1)..];
        if (!headOk || tail.Length is < 2 or > 20)
        {
            return false;
        }
        foreach (var c in tail)
        {
            if (!IsAsciiLetterOrDigit(c))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Example: "Show[720p]Name" becomes "Show Name". An unmatched '[' is kept as a literal
    /// character.
    /// </summary>
    static string StripBracketGroups(string text)
    {
        var builder = new StringBuilder(text.Length);
        var i = 0;
        while (i < text.Length)
        {
            if (text[i] != '[')
            {
                builder.Append(text[i]);
                i++;
                continue;
            }
            var close = text.IndexOf(']', i + 1);
            if (close < 0)
            {
                builder.Append(text[i]);
                i++;
                continue;
            }
            i = close + 1;
            // 方括号整组去掉；前面已有内容时补一个空格隔开，行首不补。
            if (builder.Length > 0 && builder[^1] != ' ')
            {
                builder.Append(' ');
            }
        }
        return builder.ToString();
    }

    // 只接受 SxxExx 形态，季最多两位、集最多三位数字；S 左边不能连着
    // 另一个字母数字，集数右边也不能。
    static bool TryCutEpisode(string text, out int season, out int episode, out string head)
    {
        season = 0;
        episode = 0;
        head = text;
        // The leftmost valid match wins, and the season part may be a single digit, as in "S1E5".
        for (var index = 0; index < text.Length; index++)
        {
            var c = text[index];
            if (c is not ('S' or 's'))
            {
                continue;
            }
            // Rules out matches such as "xS01E02" where the S is part of a longer word.
            if (index > 0 && IsAsciiLetterOrDigit(text[index - 1]))
            {
                continue;
            }
            var afterSeason = ReadDigits(text, index + 1, 2, out var seasonNumber);
            // Example: "S123E01" fails here because ReadDigits sees a third season digit and
            // returns start.
            if (afterSeason == index + 1
                || afterSeason >= text.Length || text[afterSeason] is not ('E' or 'e'))
            {
                continue;
            }
            var afterEpisode = ReadDigits(text, afterSeason + 1, 3, out var episodeNumber);
            // An episode number of 0, as in "S01E00", is rejected. A season of 0, as in "S00E01",
            // is allowed.
            if (afterEpisode == afterSeason + 1 || episodeNumber < 1)
            {
                continue;
            }
            // Rejects suffixes such as "S01E02v2" where the episode runs straight into more
            // letters or digits.
            if (afterEpisode < text.Length && IsAsciiLetterOrDigit(text[afterEpisode]))
            {
                continue;
            }
            season = seasonNumber;
            episode = episodeNumber;
            head = text[..index];
            return true;
        }
        return false;
    }

    // 最多读 maxDigits 位；超出位数的尾巴说明整段不是集数（EP100 这类）。
    static int ReadDigits(string text, int start, int maxDigits, out int value)
    {
        value = 0;
        var index = start;
        var taken = 0;
        while (index < text.Length && taken < maxDigits && text[index] is >= '0' and <= '9')
        {
            value = value * 10 + (text[index] - '0');
            index++;
            taken++;
        }
        if (taken == maxDigits && index < text.Length && text[index] is >= '0' and <= '9')
        {
            value = 0;
            return start;
        }
        return taken == 0 ? start : index;
    }

    // 季与集都要有：季在 0–99、集在 1–999 之间才算数，否则当没有集数。
    static bool TryEpisode(int? season, int? episode, out int seasonNo, out int episodeNo)
    {
        seasonNo = 0;
        episodeNo = 0;
        if (!season.HasValue || !episode.HasValue)
        {
            return false;
        }
        var seasonValue = season.Value;
        var episodeValue = episode.Value;
        if (seasonValue < 0 || seasonValue > 99 || episodeValue < 1 || episodeValue > 999)
        {
            return false;
        }
        seasonNo = seasonValue;
        episodeNo = episodeValue;
        return true;
    }

    static bool IsAsciiLetterOrDigit(char c) =>
        c is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9';

    /// <summary>
    /// Only one suffix is removed, and video extensions are tried before subtitle formats. Matching
    /// is case-insensitive through the lowercased copy.
    /// </summary>
    static string StripExtension(string name)
    {
        var lower = name.ToLowerInvariant();
        foreach (var extension in VideoExtensions)
        {
            if (lower.EndsWith(extension, StringComparison.Ordinal))
            {
                return name[..^extension.Length];
            }
        }
        foreach (var format in Formats)
        {
            var extension = "." + format;
            if (lower.EndsWith(extension, StringComparison.Ordinal))
            {
                return name[..^extension.Length];
            }
        }
        return name;
    }

    // "Arrival.2016.srt.gz" → "Arrival.2016.srt"，结果再送进格式判定。
    static string? StripGzipName(string? fileName)
    {
        var name = FileName(fileName);
        // The Length > 3 test keeps a bare ".gz" from turning into an empty name. A name with no
        // .gz suffix gives null.
        if (name.EndsWith(".gz", StringComparison.OrdinalIgnoreCase) && name.Length > 3)
        {
            return name[..^3];
        }
        return null;
    }

    // 目录宣称的文件名不可信：剔除目录、只留后缀命中的。
    static bool TryKeepSubtitleFile(string raw, out string fileName, out string format)
    {
        fileName = "";
        format = "";
        // Example: "Movie.idx" is rejected, while "Movie" and "Movie." both become "Movie.srt",
        // and an empty name becomes "subtitle.srt".
        var clean = FileName(raw);
        var matched = FormatOf(clean);
        if (matched is not null)
        {
            fileName = clean;
            format = matched;
            return true;
        }
        // 若已有扩展名但格式未支持，必须跳过，不能改成 .srt；只有完全无扩展名才补 .srt。
        var dot = clean.LastIndexOf('.');
        if (dot > 0 && dot < clean.Length - 1)
        {
            return false;
        }
        var stem = clean.TrimEnd('.');
        fileName = stem.Length == 0 ? "subtitle.srt" : stem + ".srt";
        format = "srt";
        return true;
    }

    // 路径最后一节，兼容两种分隔符。
    static string FileName(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "";
        }
        var text = value.Trim();
        // 查询串里的斜杠不算路径分隔；本机路径不会带问号。
        var query = text.IndexOf('?');
        // A '?' at index 0 is left in place. '#' is not cut here, which is why FormatOf and
        // ParseLabel cut it themselves first.
        if (query > 0)
        {
            text = text[..query];
        }
        var last = Math.Max(text.LastIndexOf('/'), text.LastIndexOf('\\'));
        // A value ending in a separator, such as "a/b/", is returned whole instead of as an empty
        // string.
        if (last >= 0 && last < text.Length - 1)
        {
            text = text[(last + 1)..];
        }
        return text;
    }

    /// <summary>
    /// A missing property, a non-string value or a JSON null all read as an empty string.
    /// </summary>
    static string ReadString(JsonElement element, string name) =>
        element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
        ? value.GetString() ?? ""
        : "";

    static string ReadNested(JsonElement element, string objectName, string name) =>
        element.TryGetProperty(objectName, out var nested) && nested.ValueKind == JsonValueKind.Object
        ? ReadString(nested, name)
        : "";

    /// <summary>
    /// A value that is missing or does not fit an Int32 reads as 0.
    /// </summary>
    static int ReadInt(JsonElement element, string name) =>
        element.TryGetProperty(name, out var value) && value.TryGetInt32(out var number)
        ? number
        : 0;

    static bool ReadBool(JsonElement element, string name) =>
        element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.True;

    // 编号可以是正整数，也可以是纯数字字符串。
    static bool TryReadId(JsonElement element, string name, out string id)
    {
        id = "";
        if (!element.TryGetProperty(name, out var value))
        {
            return false;
        }
        // Numbers must be whole, fit an Int64 and be positive. Fractions, zero and negatives are
        // rejected.
        if (value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var number) && number > 0)
        {
            id = number.ToString(CultureInfo.InvariantCulture);
            return true;
        }
        // Strings go through TryFileId and are re-formatted, so "007" is stored as "7", the same
        // id as the number 7.
        if (value.ValueKind == JsonValueKind.String && TryFileId(value.GetString(), out var parsed))
        {
            id = parsed.ToString(CultureInfo.InvariantCulture);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Returns the first non-blank value, trimmed, or "" when every value is blank.
    /// </summary>
    static string FirstText(params string[] values)
    {
        foreach (var value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }
        return "";
    }
}
