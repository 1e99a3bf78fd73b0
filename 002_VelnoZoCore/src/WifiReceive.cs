/*
 * Lets a phone on the same network upload files into an inbox folder over HTTP. LanUrls and
 * PageHtml give the address to open and the form to send. AcceptAsync walks the multipart body
 * part by part through PartReader, which serves the bytes already read with the request headers
 * first and stops at Content-Length. The pairing code is checked before any file part is accepted,
 * and each file streams into a temporary .part file that is renamed into place once its closing
 * delimiter arrives. setLine reports progress as status text, and each outcome is a LanSaveResult
 * carrying an HTTP status.
 */
using System.Globalization;
using System.Text;

namespace VelnoZo.Core;

/// <summary>
/// "Wi-Fi 收文件": a phone's browser opens this PC's address, types the pairing code and picks a file.
/// The multipart body is read as it arrives and written straight into the inbox.
/// </summary>
public static class WifiReceive
{
    /// <summary>
    /// Part headers longer than 8 KiB end the upload with 400.
    /// </summary>
    private const int MaxPartHeader = 8 * 1024;
    /// <summary>
    /// Only the first 64 bytes of a plain field's value are kept.
    /// </summary>
    private const int MaxCodeField = 64;

    /// <summary>The addresses a phone on the same Wi-Fi can open; loopback when this PC has none.</summary>
    public static IReadOnlyList<string> LanUrls(int port)
    {
        var text = port.ToString(CultureInfo.InvariantCulture);
        var urls = LanAddresses.ShareableIpv4().Select(address => "http://" + address + ":" + text + "/").ToList();
        if (urls.Count == 0) urls.Add("http://127.0.0.1:" + text + "/");
        return urls;
    }

    /// <summary>
    /// The form posts by XMLHttpRequest so the phone can show the percent sent and then the
    /// server's reply text; the code input comes before the file input, and FormData sends fields
    /// in that order, which AcceptAsync needs when the code has not been checked yet.
    /// </summary>
    public static string PageHtml() => """
        <!DOCTYPE html>
        <html lang="zh-CN"><head><meta charset="utf-8"><meta name="viewport" content="width=device-width,initial-scale=1">
        <title>发到看看播放器</title>
        <style>body{font-family:sans-serif;background:#16181c;color:#eee;margin:24px}input,button{font-size:18px;margin:8px 0;width:100%}#line{margin-top:12px;color:#9cf}</style>
        </head><body>
        <h2>发到看看播放器</h2>
        <form id="f" method="post" action="/upload" enctype="multipart/form-data">
        <label>配对码（电脑上显示的 6 位数字）<input name="code" inputmode="numeric" maxlength="7" required></label>
        <input type="file" name="file" required>
        <button type="submit">发送</button>
        </form>
        <div id="line"></div>
        <script>
        document.getElementById('f').onsubmit=function(e){e.preventDefault();var line=document.getElementById('line');
        var x=new XMLHttpRequest();x.open('POST','/upload');
        x.upload.onprogress=function(p){if(p.lengthComputable)line.textContent='正在发送 '+Math.floor(p.loaded*100/p.total)+'%';};
        x.onload=function(){line.textContent=x.responseText||'没有发出去';};x.onerror=function(){line.textContent='没有发出去';};
        x.send(new FormData(this));};
        </script></body></html>
        """;

    /// <summary>
    /// Reads one multipart/form-data upload. The <c>code</c> field must come before any file unless the
    /// code was already checked; every file name is classified as the inbox does.
    /// </summary>
    public static async Task<LanSaveResult> AcceptAsync(string? contentType, Stream body, byte[] alreadyRead,
        long contentLength, string inbox, Func<string, bool> checkCode, bool codeAlreadyOk, Action<string> setLine,
        CancellationToken cancellation)
    {
        var boundary = Boundary(contentType);
        if (boundary.Length == 0) return Fail(400, "没有发出去");
        // Content-Length also counts boundaries and part headers, hence 1 MiB of room above
        // LanTransfer.MaxBytes.
        if (contentLength > LanTransfer.MaxBytes + 1024 * 1024) return Fail(413, "文件太大");
        if (!LanTransfer.EnoughSpace(inbox, contentLength)) return Fail(400, "空间不够，没有保存。");

        var reader = new PartReader(body, alreadyRead, contentLength);
        // Inside the body a delimiter is preceded by a CRLF that belongs to the framing, so
        // between includes it and file contents end exactly before it; the first delimiter is
        // matched without it.
        var opening = Encoding.ASCII.GetBytes("--" + boundary);
        var between = Encoding.ASCII.GetBytes("\r\n--" + boundary);
        var headEnd = Encoding.ASCII.GetBytes("\r\n\r\n");
        var codeOk = codeAlreadyOk;
        LanSaveResult? saved = null;

        // Anything before the first delimiter is discarded.
        if (!await reader.CopyUntilAsync(opening, _ => ValueTask.CompletedTask, cancellation)) return Fail(400, "没有发出去");
        while (true)
        {
            // After a delimiter, -- marks the closing one and CRLF starts another part; anything
            // else is malformed.
            var tail = await reader.ReadAsync(2, cancellation);
            if (tail is null) return Fail(400, "没有发出去");
            if (tail[0] == '-' && tail[1] == '-') break;
            if (tail[0] != '\r' || tail[1] != '\n') return Fail(400, "没有发出去");

            var head = new MemoryStream();
            if (!await reader.CopyUntilAsync(headEnd, chunk =>
                {
                    // Writing stops once the buffer has grown past 8 KiB, but the rest of the
                    // header is still consumed up to the blank line before the length check
                    // rejects it.
                    if (head.Length <= MaxPartHeader) head.Write(chunk.Span);
                    return ValueTask.CompletedTask;
                }, cancellation) || head.Length > MaxPartHeader)
                return Fail(400, "没有发出去");
            ReadDisposition(Encoding.UTF8.GetString(head.ToArray()), out var field, out var fileName);

            if (fileName is null)
            {
                var value = new MemoryStream();
                if (!await reader.CopyUntilAsync(between, chunk =>
                    {
                        // A chunk that would take the total past 64 bytes is skipped rather than
                        // written.
                        if (value.Length + chunk.Length <= MaxCodeField) value.Write(chunk.Span);
                        return ValueTask.CompletedTask;
                    }, cancellation))
                    return Fail(400, "没有发出去");
                // Only the first code field is checked; other plain fields, and code fields after
                // a successful check, are read and ignored.
                if (!codeOk && string.Equals(field, "code", StringComparison.Ordinal))
                {
                    if (!checkCode(Encoding.UTF8.GetString(value.ToArray())))
                    {
                        setLine("配对码不对");
                        return Fail(403, "配对码不对");
                    }
                    codeOk = true;
                }
                continue;
            }

            // A file part arriving before an accepted code gets 403 and nothing is written.
            if (!codeOk)
            {
                setLine("配对码不对");
                return Fail(403, "配对码不对");
            }
            // Backslashes become slashes so a Windows-style path sent as the file name reduces to
            // its last segment on any platform.
            var problem = LanTransfer.ClassifyName(Path.GetFileName(fileName.Replace('\\', '/')), out var safe);
            if (problem == LanNameProblem.Missing && fileName.Length == 0)
            {
                // 表单里没选文件的那一格。
                if (!await reader.CopyUntilAsync(between, _ => ValueTask.CompletedTask, cancellation)) return Fail(400, "没有发出去");
                continue;
            }
            if (problem != LanNameProblem.Ok)
                return Fail(400, problem == LanNameProblem.Extension ? "只发送视频、音频和字幕" : "这个文件名不能发送。");

            // Each file part is saved on its own; a failure returns at once, leaving files already
            // moved into the inbox in place, and after the loop saved holds the last file's
            // result.
            saved = await SaveAsync(reader, between, inbox, safe, contentLength, setLine, cancellation);
            if (!saved.Ok) return saved;
        }

        // No file was saved: with a checked code the form lacked a file (400), otherwise the code
        // never arrived (403).
        if (saved is null)
        {
            setLine(codeOk ? "没有选文件" : "配对码不对");
            return codeOk ? Fail(400, "没有选文件") : Fail(403, "配对码不对");
        }
        return saved;
    }

    private static async Task<LanSaveResult> SaveAsync(PartReader reader, byte[] between, string inbox, string safe,
        long contentLength, Action<string> setLine, CancellationToken cancellation)
    {
        Directory.CreateDirectory(inbox);
        // A fresh GUID in N form gives a 32-hex-digit name, and CreateNew makes the open fail
        // rather than overwrite if that name exists.
        var temp = Path.Combine(inbox, ".fenverel-" + Guid.NewGuid().ToString("N") + ".part");
        try
        {
            long written = 0;
            var ended = false;
            setLine("正在接收 " + safe);
            await using (var file = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                ended = await reader.CopyUntilAsync(between, async chunk =>
                {
                    await file.WriteAsync(chunk, cancellation);
                    written += chunk.Length;
                    // The total shown is the whole request's Content-Length, so the count stays a
                    // little below it even when the file arrives complete.
                    setLine("正在接收 " + safe + "（" + written.ToString(CultureInfo.InvariantCulture)
                            + "/" + contentLength.ToString(CultureInfo.InvariantCulture) + "）");
                }, cancellation);
            }
            // The body ended before the next delimiter; the finally block removes the partial
            // file.
            if (!ended) return Fail(400, "文件没有收完。");
            // The rename happens only after the file stream is closed, and once moved the temp
            // path no longer exists, so finally deletes nothing.
            var destination = LanTransfer.UniquePath(inbox, safe);
            File.Move(temp, destination);
            setLine("已接收 " + safe);
            return new LanSaveResult { Ok = true, Status = 201, Message = "已接收", Path = destination };
        }
        finally
        {
            // Runs on failure, cancellation and exceptions alike; an IOException during cleanup is
            // swallowed so it does not replace the result.
            if (File.Exists(temp))
                try { File.Delete(temp); } catch (IOException) { }
        }
    }

    private static string Boundary(string? contentType)
    {
        var type = contentType ?? "";
        // Example: multipart/form-data; boundary="xYz" gives xYz. A missing parameter or a value
        // outside the multipart limit of 1 to 70 characters gives empty, which AcceptAsync answers
        // with 400.
        if (!type.TrimStart().StartsWith("multipart/form-data", StringComparison.OrdinalIgnoreCase)) return "";
        foreach (var piece in type.Split(';'))
        {
            var part = piece.Trim();
            if (!part.StartsWith("boundary=", StringComparison.OrdinalIgnoreCase)) continue;
            var value = part["boundary=".Length..].Trim().Trim('"');
            return value.Length is > 0 and <= 70 ? value : "";
        }
        return "";
    }

    /// <summary>
    /// fileName stays null when no filename parameter appears, which marks a plain field;
    /// filename="" gives an empty string instead.
    /// </summary>
    private static void ReadDisposition(string head, out string field, out string? fileName)
    {
        field = "";
        fileName = null;
        foreach (var line in head.Split("\r\n"))
        {
            if (!line.StartsWith("Content-Disposition:", StringComparison.OrdinalIgnoreCase)) continue;
            foreach (var piece in line.Split(';'))
            {
                var part = piece.Trim();
                if (part.StartsWith("name=", StringComparison.OrdinalIgnoreCase))
                    field = part["name=".Length..].Trim('"');
                else if (part.StartsWith("filename=", StringComparison.OrdinalIgnoreCase))
                    fileName = part["filename=".Length..].Trim('"');
            }
        }
    }

    /// <summary>
    /// Ok is left false, so every result built here is a failure.
    /// </summary>
    private static LanSaveResult Fail(int status, string message) => new() { Status = status, Message = message };

    /// <summary>The body as it arrives: the bytes read with the headers first, then the socket, never past Content-Length.</summary>
    private sealed class PartReader
    {
        private readonly Stream _source;
        /// <summary>
        /// Body bytes already read along with the request headers; they are served before the
        /// stream is read.
        /// </summary>
        private readonly byte[] _first;
        private int _firstUsed;
        /// <summary>
        /// Bytes of Content-Length not yet taken from either source.
        /// </summary>
        private long _left;
        private readonly byte[] _buffer = new byte[128 * 1024];
        /// <summary>
        /// The unconsumed bytes are _buffer from _start up to, not including, _end.
        /// </summary>
        private int _start;
        private int _end;

        public PartReader(Stream source, byte[] first, long length)
        {
            _source = source;
            _first = first ?? Array.Empty<byte>();
            _left = length;
        }

        /// <summary>Hands everything before the marker to sink and steps over it; false when the body ends first.</summary>
        public async Task<bool> CopyUntilAsync(byte[] marker, Func<ReadOnlyMemory<byte>, ValueTask> sink, CancellationToken cancellation)
        {
            while (true)
            {
                var at = _buffer.AsSpan(_start, _end - _start).IndexOf(marker);
                if (at >= 0)
                {
                    if (at > 0) await sink(_buffer.AsMemory(_start, at));
                    _start += at + marker.Length;
                    return true;
                }
                // The last marker.Length − 1 bytes are held back in case the marker straddles the
                // next read. Example: 100 bytes buffered and a 40-byte marker hand 61 bytes to
                // sink and keep 39.
                var safe = _end - _start - (marker.Length - 1);
                if (safe > 0)
                {
                    await sink(_buffer.AsMemory(_start, safe));
                    _start += safe;
                }
                // False means Content-Length was reached or the stream ended before the marker
                // appeared.
                if (!await FillAsync(cancellation)) return false;
            }
        }

        public async Task<byte[]?> ReadAsync(int count, CancellationToken cancellation)
        {
            // Null when the body ends before count bytes are available.
            while (_end - _start < count)
                if (!await FillAsync(cancellation)) return null;
            var bytes = _buffer.AsSpan(_start, count).ToArray();
            _start += count;
            return bytes;
        }

        private async Task<bool> FillAsync(CancellationToken cancellation)
        {
            // Compacting moves the unconsumed bytes to the front so each fill can use the whole
            // free tail.
            if (_start > 0)
            {
                Buffer.BlockCopy(_buffer, _start, _buffer, 0, _end - _start);
                _end -= _start;
                _start = 0;
            }
            var room = _buffer.Length - _end;
            // _left at zero means Content-Length has been reached, so bytes after the body are
            // never read.
            if (room == 0 || _left <= 0) return false;
            int read;
            if (_firstUsed < _first.Length)
            {
                // The pre-read bytes are also capped by _left, so any of them beyond
                // Content-Length are ignored.
                read = (int)Math.Min(Math.Min(room, _first.Length - _firstUsed), _left);
                Buffer.BlockCopy(_first, _firstUsed, _buffer, _end, read);
                _firstUsed += read;
            }
            else
            {
                read = await _source.ReadAsync(_buffer.AsMemory(_end, (int)Math.Min(room, _left)), cancellation);
                // A zero-byte read means the stream closed early.
                if (read <= 0) return false;
            }
            _end += read;
            _left -= read;
            return true;
        }
    }
}
