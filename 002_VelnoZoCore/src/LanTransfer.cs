/*
 * Moves media files between machines on a local network: UDP discovery, pairing to obtain a share
 * token, and a raw HTTP upload whose receiving side is saved to disk through ClassifyName and
 * SaveAsync. A sender discovers peers, pairs with one by a code, an account key or a friend pass,
 * then calls SendAsync with the returned token. The receiver checks the requested name with
 * ClassifyName and writes the body through SaveAsync, which answers 201 on success. SendAsync
 * treats only a 201 status line as delivery. All members are static and share no mutable state.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace VelnoZo.Core;

public static class LanTransfer
{
    /// <summary>
    /// Video, audio and subtitle extensions accepted on both sides, compared case-insensitively, so
    /// ".MKV" passes like ".mkv".
    /// </summary>
    private static readonly HashSet<string> Extensions = new(StringComparer.OrdinalIgnoreCase) { ".mp4",".mkv",".avi",".mov",".flv",".webm",".ts",".m4v",".m2ts",".wmv",".mpg",".mpeg",".mp3",".flac",".aac",".m4a",".wav",".ogg",".srt",".ass",".ssa",".vtt",".sub" };
    /// <summary>
    /// 32 GiB, i.e. 34,359,738,368 bytes; checked by both SendAsync and SaveAsync.
    /// </summary>
    public const long MaxBytes = 32L*1024*1024*1024;
    public static LanNameProblem ClassifyName(string raw, out string name)
    {
        // On any problem the out name stays "", and it is set only on Ok. Null or whitespace is
        // Missing; the trimmed length must be 1 to 180 characters.
        name=""; if(string.IsNullOrWhiteSpace(raw)) return LanNameProblem.Missing; string n=raw.Trim(); if(n.Length<1||n.Length>180)return LanNameProblem.Unsafe;
        // Separators, drive colons and any "..", even inside a name like "a..mp4", keep the name
        // to one plain file in the target directory.
        if(n.Contains('/')||n.Contains('\\')||n.Contains(':')||n.Contains("..",StringComparison.Ordinal))return LanNameProblem.Unsafe;
        foreach(char c in n) if(char.IsControl(c)||Array.IndexOf(Path.GetInvalidFileNameChars(),c)>=0)return LanNameProblem.Unsafe;
        // A name with no extension yields "" here, which is not in the set, so "movie" returns
        // Extension rather than Unsafe.
        string ext=Path.GetExtension(n); if(!Extensions.Contains(ext))return LanNameProblem.Extension; name=n; return LanNameProblem.Ok;
    }
    public static string? QueryValue(string query,string key)
    {
        // Returns null when the key is absent, "" when it appears without "=", and the first match
        // otherwise. '+' becomes a space before unescaping, so "%2B" still yields a literal '+';
        // for example "name=a+b%2Emp4" gives "a b.mp4".
        if(string.IsNullOrEmpty(query))return null; foreach(string item in query.Split('&',StringSplitOptions.RemoveEmptyEntries)){int s=item.IndexOf('=');string k=Uri.UnescapeDataString((s>=0?item[..s]:item).Replace("+"," ",StringComparison.Ordinal));if(!string.Equals(k,key,StringComparison.Ordinal))continue;if(s<0)return""; return Uri.UnescapeDataString(item[(s+1)..].Replace("+"," ",StringComparison.Ordinal));}return null;
    }
    public static bool IsOwnHost(IPAddress address,int port,int ownPort)
    {
        // Only an announcement on this process's own stream port can be itself; a non-positive
        // ownPort disables the check.
        if(ownPort<=0||port!=ownPort)return false;
        IPAddress a=address.IsIPv4MappedToIPv6?address.MapToIPv4():address; if(IPAddress.IsLoopback(a))return true;
        // A DNS lookup failure is treated as "not own host", so the peer is kept rather than
        // dropped.
        try{foreach(IPAddress local in Dns.GetHostAddresses(Dns.GetHostName())){IPAddress b=local.IsIPv4MappedToIPv6?local.MapToIPv4():local;if(b.Equals(a))return true;}}catch(System.Net.Sockets.SocketException){}return false;
    }
    public static string UniquePath(string directory,string safeName)
    {
        string stem=Path.GetFileNameWithoutExtension(safeName),ext=Path.GetExtension(safeName),candidate=Path.Combine(directory,safeName);
        // Tries "stem (2).ext" up to "stem (999).ext"; for example if "movie.mp4" and "movie
        // (2).mp4" exist, it returns "movie (3).mp4". After 999 the last candidate is returned
        // whether or not it exists.
        for(int i=2;i<1000&&File.Exists(candidate);i++)candidate=Path.Combine(directory,$"{stem} ({i.ToString(System.Globalization.CultureInfo.InvariantCulture)}){ext}"); return candidate;
    }
    public static bool EnoughSpace(string directory,long bytes)
    {
        // Requires free space above the file size plus a 64 MiB margin, so a 1 GiB file needs more
        // than 1088 MiB free. When the drive cannot be determined, is not ready, or querying
        // fails, the check passes rather than blocking the save.
        try{string root=Path.GetPathRoot(Path.GetFullPath(directory))??""; if(root.Length==0)return true;DriveInfo drive=new(root);if(!drive.IsReady)return true;return drive.AvailableFreeSpace>bytes+64L*1024*1024;}catch(Exception ex)when(ex is ArgumentException or IOException or UnauthorizedAccessException){return true;}
    }
    public static async Task<LanSaveResult> SaveAsync(string directory,string safeName,Stream source,long length,ReadOnlyMemory<byte> already,CancellationToken cancellation,Action<long,long>? progress=null)
    {
        // Checks run before any disk write; already holds body bytes the caller has read ahead of
        // the stream and cannot exceed the declared length.
        if(length<=0)return Fail(400,"读不到文件大小，没有发送"); if(length>MaxBytes)return Fail(413,"文件太大"); if(already.Length>length)return Fail(400,"没有发出去"); if(!EnoughSpace(directory,length))return Fail(400,"空间不够，没有保存。");
        // A random hidden ".part" name plus FileMode.CreateNew means two concurrent receives never
        // share a temp file.
        Directory.CreateDirectory(directory);string temp=Path.Combine(directory,".fenverel-"+Guid.NewGuid().ToString("N")+".part");
        try
        {
            // Prefetched bytes are written first, then exactly the remaining length is read in 64
            // KiB chunks. Progress counts the prefetched part: with length 100 and 10 already,
            // reading 50 reports (60, 100). A stream that ends early fails with 400, and the
            // finally block removes the partial file.
            await using(FileStream file=new(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){if(!already.IsEmpty)await file.WriteAsync(already,cancellation);long left=length-already.Length;byte[] buffer=new byte[64*1024];while(left>0){int n=await source.ReadAsync(buffer.AsMemory(0,(int)Math.Min(buffer.Length,left)),cancellation);if(n<=0)return Fail(400,"文件没有收完。");await file.WriteAsync(buffer.AsMemory(0,n),cancellation);left-=n;progress?.Invoke(length-left,length);}}
            // The move happens after the write handle is disposed; the final name is picked only
            // now so it reflects files that appeared during the transfer.
            string destination=UniquePath(directory,safeName);File.Move(temp,destination);return new LanSaveResult{Ok=true,Status=201,Message="已接收",Path=destination};
        }
        finally{if(File.Exists(temp))try{File.Delete(temp);}catch(IOException){}}
    }
    public static async Task<IReadOnlyList<LanPeer>> DiscoverAsync(int discoveryPort,int ownStreamPort,TimeSpan wait,CancellationToken cancellation=default)
        =>(await DiscoverSightAsync(discoveryPort,ownStreamPort,wait,cancellation)).Peers;
    /// <summary>
    /// Collects announcements until wait elapses or the caller cancels. Blocked means the socket
    /// could not be created or failed mid-listen; peers heard before a failure are still returned.
    /// </summary>
    public static async Task<LanSight> DiscoverSightAsync(int discoveryPort,int ownStreamPort,TimeSpan wait,CancellationToken cancellation)
    {
        var peers=new Dictionary<string,LanPeer>(StringComparer.Ordinal);
        UdpClient udp; try{udp=new();udp.EnableBroadcast=true;}catch(System.Net.Sockets.SocketException){return new LanSight{Blocked=true};}
        // The linked token enforces the wait window; its expiry surfaces as
        // OperationCanceledException, which is the normal end of listening.
        using(udp){byte[] probe=Encoding.UTF8.GetBytes(LanProtocol.DiscoverText);using CancellationTokenSource linked=CancellationTokenSource.CreateLinkedTokenSource(cancellation);linked.CancelAfter(wait);
        // The probe goes to broadcast and to loopback so a peer on the same machine but another
        // port is also found. Keying by address and port means repeated announcements replace the
        // earlier entry instead of duplicating it.
        try{await udp.SendAsync(probe,new IPEndPoint(IPAddress.Broadcast,discoveryPort),linked.Token);await udp.SendAsync(probe,new IPEndPoint(IPAddress.Loopback,discoveryPort),linked.Token);while(!linked.IsCancellationRequested){UdpReceiveResult result=await udp.ReceiveAsync(linked.Token);if(!LanProtocol.TryReadAnnounce(Encoding.UTF8.GetString(result.Buffer),out LanAnnounce? value)||value==null)continue;if(IsOwnHost(result.RemoteEndPoint.Address,value.Port,ownStreamPort))continue;string key=result.RemoteEndPoint.Address+":"+value.Port.ToString(System.Globalization.CultureInfo.InvariantCulture);peers[key]=new LanPeer{Address=result.RemoteEndPoint.Address,Port=value.Port,Fingerprint=value.Fingerprint,Kind=value.Kind,Name=value.Name,Tag=value.Tag};}}
        catch(OperationCanceledException){}catch(System.Net.Sockets.SocketException){return new LanSight{Blocked=true,Peers=peers.Values.ToList()};}}
        return new LanSight{Peers=peers.Values.ToList()};
    }
    /// <summary>
    /// Two round trips: the host's challenge supplies a server nonce, then the proof built from the
    /// code and both nonces is posted. The host's MAC over the token is verified before the token
    /// is accepted, so a reply without a matching MAC fails.
    /// </summary>
    public static async Task<LanPairResult> PairAsync(IPAddress address,int port,string code,CancellationToken cancellation=default)
    {
        // An empty normalized code means the input was not usable, and no request is made.
        string protocolCode=LanProtocol.NormalizeCode(code);if(protocolCode.Length==0)return new LanPairResult{Message="配对码是 6 位数字"};string root="http://"+Bracket(address)+":"+port.ToString(System.Globalization.CultureInfo.InvariantCulture);using HttpClient http=new(){Timeout=TimeSpan.FromSeconds(8)};
        // A short error text from the host (at most 40 characters) is shown as is; longer or empty
        // bodies fall back to the generic failure message.
        try{using HttpResponseMessage challenge=await http.PostAsync(root+"/v1/pair/challenge",new StringContent(""),cancellation);string challengeJson=await challenge.Content.ReadAsStringAsync(cancellation);if(!challenge.IsSuccessStatusCode||!TryNonce(challengeJson,out string serverNonce))return new LanPairResult{Message="配对没有通过"};string clientNonce=Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();string proof=LanProtocol.Proof(protocolCode,serverNonce,clientNonce);
        using HttpRequestMessage request=new(HttpMethod.Post,root+"/v1/pair");request.Headers.TryAddWithoutValidation("X-Lan-Challenge",serverNonce);request.Headers.TryAddWithoutValidation("X-Lan-Client",clientNonce);request.Headers.TryAddWithoutValidation("X-Lan-Proof",proof);using HttpResponseMessage response=await http.SendAsync(request,cancellation);string text=(await response.Content.ReadAsStringAsync(cancellation)).Trim();if(!response.IsSuccessStatusCode)return new LanPairResult{Message=text.Length>0&&text.Length<=40?text:"配对没有通过"};if(!response.Headers.TryGetValues("X-Lan-Token",out IEnumerable<string>? tokens)||!response.Headers.TryGetValues("X-Lan-Mac",out IEnumerable<string>? macs))return new LanPairResult{Message="配对没有通过"};string token=tokens.FirstOrDefault()??"",mac=macs.FirstOrDefault()??"";if(!LanProtocol.IsShareToken(token)||!LanProtocol.MacMatches(LanProtocol.HostMac(protocolCode,serverNonce,clientNonce,token),mac))return new LanPairResult{Message="配对没有通过"};return new LanPairResult{Ok=true,Token=token,Message="已配对"};}
        catch(Exception ex)when(ex is HttpRequestException or IOException or System.Net.Sockets.SocketException or TaskCanceledException){return new LanPairResult{Message="配对没有通过"};}
    }
    /// <summary>
    /// Same handshake as PairAsync, but the host receives a fingerprint of the user id and a proof
    /// from the LAN key, and the reply MAC is checked with the account variant. Host error text is
    /// never surfaced here.
    /// </summary>
    public static async Task<LanPairResult> PairAccountAsync(IPAddress address,int port,string userId,string lanKey,CancellationToken cancellation=default)
    {
        if(!LanProtocol.IsUserId(userId)||!LanProtocol.IsLanKey(lanKey))return new LanPairResult{Message="配对没有通过"};string root="http://"+Bracket(address)+":"+port.ToString(System.Globalization.CultureInfo.InvariantCulture);using HttpClient http=new(){Timeout=TimeSpan.FromSeconds(8)};
        try{using HttpResponseMessage challenge=await http.PostAsync(root+"/v1/pair/challenge",new StringContent(""),cancellation);string challengeJson=await challenge.Content.ReadAsStringAsync(cancellation);if(!challenge.IsSuccessStatusCode||!TryNonce(challengeJson,out string serverNonce))return new LanPairResult{Message="配对没有通过"};string clientNonce=Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();string proof=LanProtocol.AccountProof(lanKey,serverNonce,clientNonce);
        using HttpRequestMessage request=new(HttpMethod.Post,root+"/v1/pair");request.Headers.TryAddWithoutValidation("X-Lan-Challenge",serverNonce);request.Headers.TryAddWithoutValidation("X-Lan-Client",clientNonce);request.Headers.TryAddWithoutValidation("X-Lan-Account",LanProtocol.Fingerprint(userId));request.Headers.TryAddWithoutValidation("X-Lan-Proof",proof);using HttpResponseMessage response=await http.SendAsync(request,cancellation);if(!response.IsSuccessStatusCode)return new LanPairResult{Message="配对没有通过"};if(!response.Headers.TryGetValues("X-Lan-Token",out IEnumerable<string>? tokens)||!response.Headers.TryGetValues("X-Lan-Mac",out IEnumerable<string>? macs))return new LanPairResult{Message="配对没有通过"};string token=tokens.FirstOrDefault()??"",mac=macs.FirstOrDefault()??"";if(!LanProtocol.IsShareToken(token)||!LanProtocol.MacMatches(LanProtocol.AccountHostMac(lanKey,serverNonce,clientNonce,token),mac))return new LanPairResult{Message="配对没有通过"};return new LanPairResult{Ok=true,Token=token,Message="已配对"};}
        catch(Exception ex)when(ex is HttpRequestException or IOException or System.Net.Sockets.SocketException or TaskCanceledException){return new LanPairResult{Message="配对没有通过"};}
    }
    /// <summary>
    /// Same handshake shape, but the pass itself travels in a header instead of a proof; the reply
    /// MAC is still verified with FriendPassMac.
    /// </summary>
    public static async Task<LanPairResult> PairFriendAsync(IPAddress address,int port,string pass,CancellationToken cancellation=default)
    {
        if(!LanProtocol.IsLanKey(pass))return new LanPairResult{Message="配对没有通过"};string root="http://"+Bracket(address)+":"+port.ToString(System.Globalization.CultureInfo.InvariantCulture);using HttpClient http=new(){Timeout=TimeSpan.FromSeconds(8)};
        try{using HttpResponseMessage challenge=await http.PostAsync(root+"/v1/pair/challenge",new StringContent(""),cancellation);string challengeJson=await challenge.Content.ReadAsStringAsync(cancellation);if(!challenge.IsSuccessStatusCode||!TryNonce(challengeJson,out string serverNonce))return new LanPairResult{Message="配对没有通过"};string clientNonce=Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        using HttpRequestMessage request=new(HttpMethod.Post,root+"/v1/pair");request.Headers.TryAddWithoutValidation("X-Lan-Challenge",serverNonce);request.Headers.TryAddWithoutValidation("X-Lan-Client",clientNonce);request.Headers.TryAddWithoutValidation("X-Lan-Pass",pass);using HttpResponseMessage response=await http.SendAsync(request,cancellation);if(!response.IsSuccessStatusCode)return new LanPairResult{Message="配对没有通过"};if(!response.Headers.TryGetValues("X-Lan-Token",out IEnumerable<string>? tokens)||!response.Headers.TryGetValues("X-Lan-Mac",out IEnumerable<string>? macs))return new LanPairResult{Message="配对没有通过"};string token=tokens.FirstOrDefault()??"",mac=macs.FirstOrDefault()??"";if(!LanProtocol.IsShareToken(token)||!LanProtocol.MacMatches(LanProtocol.FriendPassMac(pass,serverNonce,clientNonce,token),mac))return new LanPairResult{Message="配对没有通过"};return new LanPairResult{Ok=true,Token=token,Message="已配对"};}
        catch(Exception ex)when(ex is HttpRequestException or IOException or System.Net.Sockets.SocketException or TaskCanceledException){return new LanPairResult{Message="配对没有通过"};}
    }
    public static Task<LanSendResult> SendAsync(IPAddress address,int port,string token,string filePath,CancellationToken cancellation)
        =>SendAsync(address,port,token,filePath,null,cancellation);
    /// <summary>
    /// Speaks HTTP/1.1 directly over TCP so the file can be streamed with an exact Content-Length.
    /// The name is checked with the receiver's own rules first, so files the receiver would reject
    /// fail locally.
    /// </summary>
    public static async Task<LanSendResult> SendAsync(IPAddress address,int port,string token,string filePath,string? fromName,CancellationToken cancellation=default)
    {
        if(!LanProtocol.IsShareToken(token))return new LanSendResult{Message="要先配对"};if(!File.Exists(filePath))return new LanSendResult{Message="没有这个文件"};string fileName=Path.GetFileName(filePath);if(ClassifyName(fileName,out _)!=LanNameProblem.Ok)return new LanSendResult{Message=ClassifyName(fileName,out _)==LanNameProblem.Extension?"只发送视频、音频和字幕":"这个文件名不能发送。"};
        // Length is read once here and sent as Content-Length, so the receiver's SaveAsync expects
        // exactly this many bytes.
        long length=new FileInfo(filePath).Length;if(length<=0)return new LanSendResult{Message="读不到文件大小，没有发送"};if(length>MaxBytes)return new LanSendResult{Message="文件太大"};
        try
        {
            using TcpClient client=new();await client.ConnectAsync(address,port,cancellation);using NetworkStream stream=client.GetStream();string publish=LanProtocol.PublishFrom(fromName);
            // Bracket keeps IPv6 hosts valid in the Host header; "from" is added only when
            // PublishFrom returns something.
            string query="name="+Uri.EscapeDataString(fileName);if(publish.Length>0)query+="&from="+Uri.EscapeDataString(publish);string request="POST /v1/inbox?"+query+" HTTP/1.1\r\nHost: "+Bracket(address)+":"+port.ToString(System.Globalization.CultureInfo.InvariantCulture)+"\r\nAuthorization: Lan "+token+"\r\nContent-Length: "+length.ToString(System.Globalization.CultureInfo.InvariantCulture)+"\r\nConnection: close\r\n\r\n";
            // FileShare.ReadWrite lets the file stay open elsewhere while it is streamed.
            await stream.WriteAsync(Encoding.ASCII.GetBytes(request),cancellation);await using(FileStream file=new(filePath,FileMode.Open,FileAccess.Read,FileShare.ReadWrite)){byte[] buffer=new byte[64*1024];int n;while((n=await file.ReadAsync(buffer,cancellation))>0)await stream.WriteAsync(buffer.AsMemory(0,n),cancellation);}
            // Reads at most 1024 bytes, stopping once the header ends. Success is any status line
            // containing " 201 ", matching SaveAsync's status. Otherwise whatever body arrived in
            // those reads becomes the message, else a generic failure.
            byte[] prefix=new byte[1024];int used=0;while(used<prefix.Length){int n=await stream.ReadAsync(prefix.AsMemory(used,prefix.Length-used),cancellation);if(n<=0)break;used+=n;if(HeaderEnded(prefix,used))break;}string raw=Encoding.UTF8.GetString(prefix,0,used);int lineEnd=raw.IndexOf("\r\n",StringComparison.Ordinal);if((lineEnd>=0?raw[..lineEnd]:raw).Contains(" 201 ",StringComparison.Ordinal))return new LanSendResult{Ok=true,Message="已发送"};int bodyAt=raw.IndexOf("\r\n\r\n",StringComparison.Ordinal);string body=bodyAt>=0?raw[(bodyAt+4)..].Trim():"";return new LanSendResult{Message=body.Length==0?"没有发出去":body};
        }
        catch(Exception ex)when(ex is IOException or System.Net.Sockets.SocketException){return new LanSendResult{Message="没有发出去"};}
    }
    /// <summary>
    /// IPv6 literals contain ':' and must be bracketed in URLs and Host headers, e.g.
    /// "[fe80::1]:8080".
    /// </summary>
    private static string Bracket(IPAddress address)=>address.ToString().Contains(':')?"["+address+"]":address.ToString();
    /// <summary>
    /// Accepts only exactly 32 lowercase hex characters, the same shape as the client nonce made
    /// from 16 random bytes.
    /// </summary>
    private static bool TryNonce(string json,out string nonce)
    {
        nonce="";try{using JsonDocument document=JsonDocument.Parse(json);if(!document.RootElement.TryGetProperty("nonce",out JsonElement element))return false;string? value=element.GetString();if(value==null||value.Length!=32||value.Any(c=>!((c>='0'&&c<='9')||(c>='a'&&c<='f'))))return false;nonce=value;return true;}
        catch(JsonException){return false;}
    }
    /// <summary>
    /// Rescans the buffer from the start on each call; with a 1024-byte cap this is bounded.
    /// </summary>
    private static bool HeaderEnded(byte[] data,int used){for(int i=0;i<=used-4;i++)if(data[i]=='\r'&&data[i+1]=='\n'&&data[i+2]=='\r'&&data[i+3]=='\n')return true;return false;}
    /// <summary>
    /// Ok stays at its default, so every result built here is a failure.
    /// </summary>
    private static LanSaveResult Fail(int status,string message)=>new(){Status=status,Message=message};
}
