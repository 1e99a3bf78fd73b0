/*
 * Opens FTP, FTPS and SFTP sessions to list folders, test a site's settings and serve file bytes
 * for playback. Both kinds go through OpenFtp or OpenSftp, which return a connected client or
 * dispose it and rethrow. SFTP reports the server's host key fingerprint through a callback and
 * lets the connection go on only when it equals the trusted one. Exceptions of the types in Known
 * become one user message through Describe, or a host-key message when a fingerprint was seen and
 * did not match. FtpPlayback opens a RemoteFile, starts a LoopbackFileRelay whose callback is
 * RemoteFile.Copy, and returns one object that disposes both.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Authentication;
using FluentFTP;
using FluentFTP.Exceptions;
using Renci.SshNet;
using Renci.SshNet.Common;
using VelnoZo.Core;

namespace VelnoZo.Infrastructure;

/// <summary>What a connection test found: for SFTP the host key's fingerprint, and whether it still needs the user's trust.</summary>
public sealed class FtpProbe
{
    public bool Ok { get; init; }
    public string Error { get; init; } = "";
    public string Fingerprint { get; init; } = "";
    /// <summary>
    /// NeedsTrust and FingerprintChanged are never both true: the first means no well-formed
    /// fingerprint was stored, the second that a stored one differs from the server's.
    /// </summary>
    public bool NeedsTrust { get; init; }
    public bool FingerprintChanged { get; init; }
}

/// <summary>
/// FTP and FTPS through FluentFTP, SFTP through SSH.NET. An SFTP host is only talked to
/// when its host key matches the fingerprint the user trusted. Synchronous: callers run it off the UI thread.
/// </summary>
public static class FtpConnection
{
    /// <summary>
    /// Used for the connect and read timeouts of both FTP connections and as the SSH connection
    /// timeout.
    /// </summary>
    static readonly TimeSpan Timeout = TimeSpan.FromSeconds(20);

    public static bool TryListSite(FtpSiteRecord site, FtpSecret? secret, string path,
        out IReadOnlyList<FtpEntry>? entries, out string? error, out bool truncated)
    {
        entries = null;
        truncated = false;
        // Site settings and the path are checked before any network call, and their problem text
        // is returned unchanged.
        if (!site.TryEndpoint(out var endpoint, out var problem)) {
            error = problem;
            return false;
        }
        if (!FtpLocation.TryRemotePath(path, out var remote, out problem)) {
            error = problem;
            return false;
        }
        // Written from inside OpenSftp's host-key callback; stays empty for FTP and when a
        // connection fails before any key arrives.
        var seen = "";
        try {
            List<FtpRaw> raw;
            if (endpoint.Protocol == FtpProtocol.Sftp) {
                using var sftp = OpenSftp(endpoint, secret, site.HostFingerprint, found => seen = found);
                raw = sftp.ListDirectory(remote).Select(file => new FtpRaw(file.Name, file.IsDirectory)).ToList();
            }
            else {
                using var ftp = OpenFtp(endpoint, secret);
                raw = ftp.GetListing(remote).Select(item => new FtpRaw(item.Name, item.Type == FtpObjectType.Directory)).ToList();
            }
            // FtpLocation filters the raw names into the entries shown, and sets truncated.
            entries = FtpLocation.Visible(raw, out truncated);
            error = null;
            return true;
        }
        catch (Exception ex) when (Known(ex)) {
            // A mismatched fingerprint wins over the exception's own message, because SSH.NET
            // fails the connection when the key is not trusted.
            error = KeyRefused(site.HostFingerprint, seen) ? "主机指纹对不上，没有继续连接。请在站点设置里重新确认。" : Describe(ex);
            return false;
        }
    }

    public static FtpProbe Probe(FtpEndpoint endpoint, FtpSecret secret, string? fingerprint)
    {
        // A null fingerprint becomes empty text for both the trust check and KeyRefused.
        var trusted = fingerprint ?? "";
        var seen = "";
        try {
            if (endpoint.Protocol == FtpProtocol.Sftp) {
                using var sftp = OpenSftp(endpoint, secret, trusted, found => seen = found);
                // Listing the start path checks both the login and that the folder can be read.
                sftp.ListDirectory(endpoint.StartPath);
            }
            else {
                using var ftp = OpenFtp(endpoint, secret);
                ftp.GetListing(endpoint.StartPath);
            }
            // For FTP seen is never set, so Fingerprint is empty; for SFTP it is the key just
            // accepted.
            return new FtpProbe { Ok = true, Fingerprint = seen };
        }
        catch (Exception ex) when (Known(ex)) {
            if (KeyRefused(trusted, seen)) {
                // Whether a well-formed fingerprint was stored decides the outcome: none stored
                // gives NeedsTrust, a different one stored gives FingerprintChanged.
                var known = FtpLocation.IsFingerprint(trusted);
                return new FtpProbe {
                    Fingerprint = seen,
                    NeedsTrust = !known,
                    FingerprintChanged = known,
                    Error = known ? "主机指纹变了，没有继续连接。" : "还没有确认主机指纹。"
                };
            }
            return new FtpProbe { Error = Describe(ex), Fingerprint = seen };
        }
    }

    /// <summary>Opens one remote file for the loopback relay: its length and positioned copies of it.</summary>
    internal static RemoteFile OpenFile(FtpEndpoint endpoint, FtpSecret? secret, string trustedFingerprint, string path)
    {
        if (endpoint.Protocol == FtpProtocol.Sftp) {
            // The fingerprint text is not needed here; a key mismatch still fails the connection
            // through the trusted value.
            var sftp = OpenSftp(endpoint, secret, trustedFingerprint, _ => { });
            try {
                // On success the client belongs to the RemoteFile and is disposed with it. The
                // constructor can still throw, for example on an empty file, so the client is
                // disposed here first.
                return new RemoteFile(sftp, sftp.OpenRead(path), null, path);
            }
            catch {
                sftp.Dispose();
                throw;
            }
        }
        var ftp = OpenFtp(endpoint, secret);
        try {
            // FTP keeps no open stream; each Copy call starts its own transfer on this client.
            return new RemoteFile(ftp, null, ftp, path);
        }
        catch {
            ftp.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Only these exception types are turned into messages; an exception of any other type passes
    /// every catch here and reaches the caller.
    /// </summary>
    internal static bool Known(Exception ex) => ex is SshException or FtpException or SocketException or IOException
        or TimeoutException or AuthenticationException or InvalidOperationException;

    /// <summary>
    /// Cases are tried top to bottom, so the SSH and FTP login failures match before the general
    /// AuthenticationException, which is reported as an untrusted certificate.
    /// </summary>
    internal static string Describe(Exception ex) => ex switch {
        SshAuthenticationException or FtpAuthenticationException => "用户名或密码不正确。",
        SshOperationTimeoutException or TimeoutException => "连接超时。",
        SftpPathNotFoundException or FtpCommandException { CompletionCode: "550" } => "找不到这个文件夹或文件。",
        AuthenticationException => "这台服务器的证书不受信任。",
        _ => "连不上这台服务器。"
    };

    /// <summary>
    /// True only when the server showed a well-formed fingerprint that differs from the trusted
    /// one. An empty seen, as with FTP or an early network error, never counts as refused.
    /// </summary>
    static bool KeyRefused(string trusted, string seen) =>
        FtpLocation.IsFingerprint(seen) && !FtpLocation.FingerprintEquals(trusted, seen);

    static FtpClient OpenFtp(FtpEndpoint endpoint, FtpSecret? secret)
    {
        var client = new FtpClient(endpoint.Host) { Port = endpoint.Port };
        // With no username the client keeps its default credentials.
        if (secret is { Username.Length: > 0 }) {
            client.Credentials = new NetworkCredential(secret.Username, secret.Password);
        }
        // Any TlsMode other than implicit or explicit, empty included, means plain FTP.
        client.Config.EncryptionMode = endpoint.TlsMode switch {
            "implicit" => FtpEncryptionMode.Implicit,
            "explicit" => FtpEncryptionMode.Explicit,
            _ => FtpEncryptionMode.None
        };
        // 20 seconds becomes 20000 ms for each of the four timeouts.
        var wait = (int)Timeout.TotalMilliseconds;
        client.Config.ConnectTimeout = wait;
        client.Config.ReadTimeout = wait;
        client.Config.DataConnectionConnectTimeout = wait;
        client.Config.DataConnectionReadTimeout = wait;
        try {
            client.Connect();
            return client;
        }
        catch {
            client.Dispose();
            throw;
        }
    }

    static SftpClient OpenSftp(FtpEndpoint endpoint, FtpSecret? secret, string trusted, Action<string> seen)
    {
        // A missing secret logs in with an empty user name and password.
        var user = secret?.Username ?? "";
        var info = new ConnectionInfo(endpoint.Host, endpoint.Port, user,
            new PasswordAuthenticationMethod(user, secret?.Password ?? "")) { Timeout = Timeout };
        var client = new SftpClient(info);
        // Runs during Connect, and reports the fingerprint before deciding, so callers can show it
        // even when trust is then refused.
        client.HostKeyReceived += (_, e) => {
            var found = FtpLocation.FingerprintOf(e.HostKey);
            seen(found);
            // Setting CanTrust to false makes SSH.NET abort the connection instead of
            // authenticating.
            e.CanTrust = FtpLocation.FingerprintEquals(trusted, found);
        };
        try {
            client.Connect();
            return client;
        }
        catch {
            client.Dispose();
            throw;
        }
    }

    /// <summary>An open remote file. SFTP reads seek in one stream; FTP restarts a transfer at each requested offset.</summary>
    internal sealed class RemoteFile : IDisposable
    {
        /// <summary>
        /// _client owns the connection and is disposed in every case; _stream is set only for SFTP
        /// and _ftp only for FTP.
        /// </summary>
        readonly IDisposable _client;
        readonly Stream? _stream;
        readonly FtpClient? _ftp;
        readonly string _path;
        /// <summary>
        /// Serialises reads, because each relay request runs on its own thread: SFTP seek-and-read
        /// pairs in CopyRange, and whole FTP transfers.
        /// </summary>
        readonly object _gate = new();
        /// <summary>
        /// Volatile so copy loops on other threads see Dispose and stop at their next check.
        /// </summary>
        volatile bool _disposed;

        public RemoteFile(IDisposable client, Stream? stream, FtpClient? ftp, string path)
        {
            _client = client;
            _stream = stream;
            _ftp = ftp;
            _path = path;
            // Length is taken once, from the SFTP stream or by asking the FTP server for the file
            // size.
            Length = stream?.Length ?? ftp!.GetFileSize(path);
            // A zero or negative length is refused with an IOException, so the relay never serves
            // an empty body.
            if (Length <= 0) {
                throw new IOException("empty remote file");
            }
        }

        public long Length { get; }

        public bool Copy(long start, long count, Stream output)
        {
            if (_stream is not null) {
                return LoopbackFileRelay.CopyRange(_stream, _gate, () => _disposed, start, count, output);
            }
            try {
                lock (_gate) {
                    // Restarts the download at start. The gate is held for the whole range, so
                    // only one transfer uses the control connection at a time.
                    using var remote = _ftp!.OpenRead(_path, FtpDataType.Binary, start, false);
                    var buffer = new byte[64 * 1024];
                    var left = count;
                    while (left > 0 && !_disposed) {
                        // Asks for at most one buffer: with 100000 bytes left the first read asks
                        // for 65536 and the next for 34464.
                        var got = remote.Read(buffer, 0, (int)Math.Min(buffer.Length, left));
                        // A transfer that ends before count bytes arrive makes the copy fail.
                        if (got <= 0) {
                            return false;
                        }
                        output.Write(buffer, 0, got);
                        left -= got;
                    }
                    // False when Dispose stopped the loop before the range was complete.
                    return left == 0;
                }
            }
            catch (Exception ex) when (Known(ex)) {
                // Write failures on the output end here too, such as the player closing its
                // connection, because IOException is a known type.
                return false;
            }
        }

        public void Dispose()
        {
            // Set before anything is disposed so running copies stop at their next check.
            _disposed = true;
            try { _stream?.Dispose(); } catch (Exception) { }
            try { _client.Dispose(); } catch (Exception) { }
        }
    }
}

/// <summary>An FTP or SFTP file handed to the player through the loopback relay.</summary>
public static class FtpPlayback
{
    /// <summary>
    /// A secret held for this session wins over a saved one; if the credential store can't be read
    /// the site is tried with no secret.
    /// </summary>
    public static FtpSecret? SecretFor(string siteId)
    {
        if (FtpSessionSecrets.TryGet(siteId, out var held)) {
            return held;
        }
        try {
            return FtpStores.OpenCredentials().TryLoad(siteId, out var saved) ? saved : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException) {
            return null;
        }
    }

    /// <summary>
    /// On success the caller owns hold and must dispose it to close both the relay and the remote
    /// connection; httpUrl points at the relay.
    /// </summary>
    public static bool TryOpen(string source, out string httpUrl, out IDisposable? hold, out string? why)
    {
        httpUrl = "";
        hold = null;
        why = null;
        // Each failure sets why to a message for the user and leaves hold null and httpUrl empty.
        if (!FtpLocation.TryParsePlayUri(source, out var play)) {
            why = "这个文件不能播放。";
            return false;
        }
        FtpSiteRecord? site;
        try {
            site = FtpStores.OpenCatalog().Find(play.Id);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException) {
            why = "读不了已保存的站点。";
            return false;
        }
        if (site is null) {
            why = "这个站点已经不在列表里了。";
            return false;
        }
        if (!site.TryEndpoint(out var endpoint, out var problem)) {
            why = problem;
            return false;
        }
        FtpConnection.RemoteFile? remote = null;
        try {
            remote = FtpConnection.OpenFile(endpoint, SecretFor(site.Id), site.HostFingerprint, play.Path);
            // The relay calls remote.Copy for every byte range the player requests.
            var relay = LoopbackFileRelay.Start(remote.Length, remote.Copy);
            if (relay is null) {
                // No loopback port could be opened, so the connection just made is closed here.
                remote.Dispose();
                why = "还没能开始播放。请再试一次。";
                return false;
            }
            hold = new Held(relay, remote);
            httpUrl = relay.Url;
            return true;
        }
        catch (Exception ex) when (FtpConnection.Known(ex)) {
            // remote is null when OpenFile itself threw; in that case OpenFile has already
            // disposed its client.
            remote?.Dispose();
            why = FtpConnection.Describe(ex);
            return false;
        }
    }

    sealed class Held : IDisposable
    {
        readonly LoopbackFileRelay _relay;
        readonly IDisposable _remote;

        public Held(LoopbackFileRelay relay, IDisposable remote)
        {
            _relay = relay;
            _remote = remote;
        }

        public void Dispose()
        {
            // The relay stops first, so it takes no new requests before the remote file closes.
            _relay.Dispose();
            _remote.Dispose();
        }
    }
}
