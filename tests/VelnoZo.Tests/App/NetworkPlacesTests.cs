/*
 * Checks network places. SMB shares and FTP/SFTP sites are kept in JSON catalogs, with passwords
 * sealed through an ISecretProtector. Addresses for SMB, FTP, SFTP and WebDAV are parsed. A WebDAV
 * folder is listed over PROPFIND against a LoopbackService. When python3 has pyftpdlib, an FTP
 * site is listed and a file is played by range through the relay.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using VelnoZo.Core;
using VelnoZo.Infrastructure;

namespace VelnoZo.Tests.App;

/// <summary>
/// xUnit runs the tests of one collection one at a time, so classes in this collection do not race
/// on the profile folder variable.
/// </summary>
[Collection("profile folder")]
public sealed class NetworkPlacesTests
{
    /// <summary>
    /// Set once for the test process before any test here runs, and never restored.
    /// </summary>
    static NetworkPlacesTests() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("velnozo-profile-").FullName);

    /// <summary>Stands for DPAPI, which Linux lacks: reversible, and it refuses what it did not seal.</summary>
    sealed class TestProtector : ISecretProtector
    {
        /// <summary>
        /// Seals as "sealed:" plus the base64 of the UTF-8 text. Unprotect throws on any text
        /// without that prefix, which the test uses to fake a blob sealed elsewhere.
        /// </summary>
        public string Protect(string plain) => "sealed:" + Convert.ToBase64String(Encoding.UTF8.GetBytes(plain));

        public string Unprotect(string protectedText) => protectedText.StartsWith("sealed:", StringComparison.Ordinal)
            ? Encoding.UTF8.GetString(Convert.FromBase64String(protectedText["sealed:".Length..]))
            : throw new InvalidOperationException("not ours");
    }

    [Fact]
    public void PlacesAndPasswordsAreKeptAndReadBack()
    {
        var folder = Directory.CreateTempSubdirectory("velnozo-places-").FullName;
        var protector = new TestProtector();
        // The UNC path splits into host, share and relative folder, which the record stores as
        // separate fields.
        Assert.True(SmbLocation.TryParse(@"\\nas\影片\电影", out var share, out _));
        var smb = SmbShareCatalog.Load(Path.Combine(folder, "smb.json"));
        var shareId = WebDavIds.New();
        smb.Upsert(new SmbShareRecord { Id = shareId, Host = share.Target.Host, Share = share.Target.Share, Folder = share.Target.RelativePath, DisplayName = "客厅" });
        // Saved through the protector, so the file on disk holds only the sealed form, as checked
        // below.
        new SmbCredentialStore(Path.Combine(folder, "smb-secrets.json"), protector).Save(shareId, new SmbSecret { Username = "me", Password = "pw 1" });

        Assert.True(FtpLocation.TryEndpoint("sftp", "box.lan", "2222", "/films", false, out var endpoint, out _));
        var ftp = FtpSiteCatalog.Load(Path.Combine(folder, "ftp.json"));
        var siteId = FtpIds.New();
        // The fingerprint is stored upper-case here, and the test expects it lower-case when read
        // back.
        ftp.Upsert(new FtpSiteRecord { Id = siteId, Protocol = "sftp", Host = "box.lan", Port = 2222, StartPath = "/films", HostFingerprint = new string('A', 64) });
        new FtpCredentialStore(Path.Combine(folder, "ftp-secrets.json"), protector).Save(siteId, FtpProtocol.Sftp, new FtpSecret { Username = "u", Password = "p" });

        var readShare = Assert.Single(SmbShareCatalog.Load(Path.Combine(folder, "smb.json")).Shares);
        // Format joins host, share and folder back into the same UNC text that was parsed.
        Assert.Equal(@"\\nas\影片\电影", HomeShareLocation.Format(readShare));
        // FindSamePlace matches the parsed target to the saved record and returns it with its id.
        Assert.Equal(shareId, SmbShareCatalog.Load(Path.Combine(folder, "smb.json")).FindSamePlace(share.Target)!.Id);
        Assert.True(new SmbCredentialStore(Path.Combine(folder, "smb-secrets.json"), protector).TryLoad(shareId, out var shareSecret));
        Assert.Equal(("me", "pw 1"), (shareSecret.Username, shareSecret.Password));
        // The secret file must not contain the plain password.
        Assert.DoesNotContain("pw 1", File.ReadAllText(Path.Combine(folder, "smb-secrets.json")));

        var site = FtpSiteCatalog.Load(Path.Combine(folder, "ftp.json")).FindSamePlace(endpoint)!;
        Assert.Equal((siteId, new string('a', 64)), (site.Id, site.HostFingerprint));
        Assert.True(new FtpCredentialStore(Path.Combine(folder, "ftp-secrets.json"), protector).TryLoad(siteId, out var siteSecret));
        Assert.Equal("p", siteSecret.Password);

        // A blob sealed elsewhere is not a password, and a damaged list is set aside, not read.
        File.WriteAllText(Path.Combine(folder, "smb-secrets.json"), File.ReadAllText(Path.Combine(folder, "smb-secrets.json")).Replace("sealed:", "other:"));
        Assert.False(new SmbCredentialStore(Path.Combine(folder, "smb-secrets.json"), protector).TryLoad(shareId, out _));
        File.WriteAllText(Path.Combine(folder, "ftp.json"), "{ broken");
        // A catalog file that is not valid JSON loads as empty.
        Assert.Empty(FtpSiteCatalog.Load(Path.Combine(folder, "ftp.json")).Sites);
        // A share record with a host but no share name is rejected with ArgumentException.
        Assert.Throws<ArgumentException>(() => smb.Upsert(new SmbShareRecord { Id = WebDavIds.New(), Host = "nas" }));
    }

    [Fact]
    public void AnSftpPlaceTakesItsUserFromTheBoxOrTheAddress()
    {
        // Editing a saved place fills the boxes from the record; the user name comes from its box.
        var saved = HomeShareLocation.Describe(new FtpSiteRecord { Protocol = "sftp", Host = "127.0.0.1", Port = 2222, StartPath = "/films" });
        Assert.True(HomeShareLocation.TryParseFields(saved.Protocol, saved.HostPath, saved.Port, "me", "pw", false, out var edited, out var error), error);
        Assert.Equal(("me", "pw", FtpProtocol.Sftp, 2222, "/films"), (edited.Username, edited.Password, edited.Ftp!.Protocol, edited.Ftp.Port, edited.Ftp.StartPath));

        Assert.True(HomeShareLocation.TryParseFields(HomeShareProtocol.Ftp, "sftp://me@127.0.0.1:2222/films", "", "", "pw", false, out var pasted, out error), error);
        Assert.Equal(("me", "pw", FtpProtocol.Sftp), (pasted.Username, pasted.Password, pasted.Ftp!.Protocol));

        // A user box holding only a space counts as empty, and SFTP requires a user.
        Assert.False(HomeShareLocation.TryParseFields(HomeShareProtocol.Sftp, "127.0.0.1/films", "2222", " ", "pw", false, out _, out error));
        Assert.Equal("请填写用户名。", error);

        // An @ in a folder name is not a user.
        Assert.True(FtpLocation.TryParseUrl("ftp://127.0.0.1/films/me@home", out var folder, out error), error);
        Assert.Equal(("127.0.0.1", "/films/me@home"), (folder.Endpoint.Host, folder.Endpoint.StartPath));
    }

    [Fact]
    public void WebDavAddressesKeepOddFolderNamesAndIPv6Hosts()
    {
        // The IPv6 literal keeps its brackets and port in the canonical form.
        Assert.True(WebDavLocation.TryCanonical("http://[fd00::1]:8080/dav", "", out var lan, out var error), error);
        Assert.Equal("http://[fd00::1]:8080/dav", lan);

        // A folder literally named "100%41" and one named "影片 #1" survive saving and reading back.
        Assert.True(WebDavLocation.TryCanonical("https://nas.example/dav/100%2541", "影片 #1", out var odd, out error), error);
        Assert.Equal("https://nas.example/dav/100%2541/影片 %231", odd);
        // Canonicalizing an already canonical address changes nothing.
        Assert.True(WebDavLocation.TryCanonical(odd!, "", out var again, out error), error);
        Assert.Equal(odd, again);

        const string listing = "<d:multistatus xmlns:d=\"DAV:\"><d:response><d:href>/dav/a%2541.mkv</d:href></d:response></d:multistatus>";
        // The href is unescaped once relative to the base, so %2541 becomes the name a%41.mkv.
        Assert.True(WebDavLocation.TryReadPropfind(listing, "https://nas.example/dav", "", out var entries, out _, out error), error);
        Assert.Equal("a%41.mkv", Assert.Single(entries).RelativePath);
        // A playlist source built from an id and that path gives the same relative path back,
        // percent sign intact.
        Assert.True(WebDavLocation.TryPlaylistSource(WebDavIds.New(), "a%41.mkv", out var source, out _));
        Assert.True(WebDavLocation.TryParsePlaylist(source, out _, out var relative));
        Assert.Equal("a%41.mkv", relative);
    }

    [Fact]
    public void WebDavListsAFolderThroughPropfindAndReportsARefusedLogin()
    {
        const string listing = """
            <?xml version="1.0" encoding="utf-8"?>
            <d:multistatus xmlns:d="DAV:">
              <d:response><d:href>/dav/films/</d:href><d:propstat><d:prop><d:resourcetype><d:collection/></d:resourcetype></d:prop></d:propstat></d:response>
              <d:response><d:href>/dav/films/Season%201/</d:href><d:propstat><d:prop><d:resourcetype><d:collection/></d:resourcetype></d:prop></d:propstat></d:response>
              <d:response><d:href>/dav/films/Big%20Movie.mkv</d:href><d:propstat><d:prop><d:resourcetype/></d:prop></d:propstat></d:response>
              <d:response><d:href>/dav/films/notes.txt</d:href><d:propstat><d:prop><d:resourcetype/></d:prop></d:propstat></d:response>
            </d:multistatus>
            """;
        var seen = new List<string>();
        using var nas = new LoopbackService((request, _) =>
        {
            // Each request is logged as method, Depth header and Authorization header. Only Basic
            // credentials for me:pw get the 207 listing; anything else gets 401.
            lock (seen) seen.Add(request.HttpMethod + " " + request.Headers["Depth"] + " " + request.Headers["Authorization"]);
            return request.Headers["Authorization"] == "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("me:pw"))
                ? (207, listing)
                : (401, "");
        });
        Assert.True(WebDavLocation.TryCanonical(nas.Root + "/dav", "", out var canonical, out _));

        // Of the four responses, the folder itself and notes.txt are left out. The sub-folder and
        // the video remain in listing order, with their names unescaped.
        Assert.True(WebDavSession.TryList(canonical!, "films", "me", "pw", TimeSpan.FromSeconds(10), out var entries, out var error, out _), error);
        Assert.Equal(new[] { ("Season 1", true), ("Big Movie.mkv", false) }, entries!.Select(entry => (entry.Name, entry.IsDirectory)));
        // RelativePath is the listed folder joined to the entry name.
        Assert.Equal("films/Big Movie.mkv", entries![1].RelativePath);
        // The listing is a PROPFIND with Depth 1 and Basic authentication.
        Assert.StartsWith("PROPFIND 1 Basic ", seen[0]);

        // The 401 comes back as false with a readable message, not as an exception.
        Assert.False(WebDavSession.TryProbe(canonical!, "me", "wrong", TimeSpan.FromSeconds(10), out error));
        Assert.Equal("用户名或密码不正确。", error);
    }

    [Fact]
    public async Task FtpListsASiteAndPlaysAFileThroughTheRelay()
    {
        // FreePort gives the port the FTP server will listen on.
        var site = new FtpSiteRecord { Id = FtpIds.New(), Protocol = "ftp", Host = "127.0.0.1", Port = LoopbackService.FreePort() };
        var python = "/usr/bin/python3";
        // Without python3 or its pyftpdlib module, only the refusal when nothing listens on that
        // port is checked.
        if (!File.Exists(python) || !CanImport(python))
        {
            // No FTP server on this machine: only the refusal can be checked.
            Assert.False(FtpConnection.TryListSite(site, null, "/", out _, out var refused, out _));
            Assert.Equal("连不上这台服务器。", refused);
            return;
        }
        var root = Directory.CreateTempSubdirectory("velnozo-ftp-").FullName;
        Directory.CreateDirectory(Path.Combine(root, "Series"));
        var movie = Enumerable.Range(0, 300_000).Select(i => (byte)(i * 13)).ToArray();
        File.WriteAllBytes(Path.Combine(root, "movie.mkv"), movie);
        File.WriteAllText(Path.Combine(root, "notes.txt"), "x");
        using var server = Process.Start(new ProcessStartInfo(python,
            $"-m pyftpdlib -i 127.0.0.1 -p {site.Port} -d {root} -u me -P pw") { RedirectStandardError = true })!;
        try
        {
            var secret = new FtpSecret { Username = "me", Password = "pw" };
            IReadOnlyList<FtpEntry>? entries = null;
            string? error = null;
            // The server needs time to start, so listing is retried up to 50 times, 200 ms apart.
            // entries and error hold the result of the last attempt.
            for (var i = 0; i < 50 && !FtpConnection.TryListSite(site, secret, "/", out entries, out error, out _); i++)
                await Task.Delay(200);
            // Only the directory and the video are listed, each with its kind; notes.txt is not
            // among them.
            Assert.Equal(new[] { ("Series", true), ("movie.mkv", false) }, entries!.Select(entry => (entry.Name, entry.IsDirectory)));

            Assert.False(FtpConnection.TryListSite(site, new FtpSecret { Username = "me", Password = "nope" }, "/", out _, out error, out _));
            Assert.Equal("用户名或密码不正确。", error);

            // The site and its password are kept first so that TryOpen can resolve a play URI
            // built from just the site id and the path.
            FtpStores.OpenCatalog().Upsert(site);
            FtpSessionSecrets.Keep(site.Id, secret);
            Assert.True(FtpPlayback.TryOpen(FtpLocation.ToPlayUri(FtpProtocol.Ftp, site.Id, "/movie.mkv"), out var url, out var hold, out var why), why);
            // hold is disposed after the ranged read below.
            using (hold)
            {
                using var http = new HttpClient();
                var ranged = new HttpRequestMessage(HttpMethod.Get, url);
                // The inclusive range 250000-250099 is 100 bytes, matched by the exclusive slice
                // 250_000..250_100.
                ranged.Headers.Range = new RangeHeaderValue(250_000, 250_099);
                using var part = await http.SendAsync(ranged);
                Assert.Equal(HttpStatusCode.PartialContent, part.StatusCode);
                Assert.Equal(movie[250_000..250_100], await part.Content.ReadAsByteArrayAsync());
            }
        }
        finally
        {
            // Killed in finally so the server stops even when an assert fails.
            server.Kill();
        }
    }

    /// <summary>
    /// Exit code 0 from running "import pyftpdlib" means the module can be loaded.
    /// </summary>
    static bool CanImport(string python)
    {
        using var check = Process.Start(new ProcessStartInfo(python, "-c \"import pyftpdlib\"") { RedirectStandardError = true })!;
        check.WaitForExit(10_000);
        return check.ExitCode == 0;
    }
}
