namespace VelnoZo.Core;

// 添加对话框里的四种“连接方式”。
public enum HomeShareProtocol
{
    Smb,
    WebDav,
    Ftp,
    Sftp,
}

// 存放时的分类：SFTP 和 FTP 存在一起。
public enum HomeShareKind
{
    Smb,
    WebDav,
    Ftp,
}

/// <summary>读懂一条地址之后的结果：去掉账户的地址、账户，以及链接里点名要播的那个文件。</summary>
public sealed class HomeShareDraft
{
    /// <summary>
    /// Both Sftp and Ftp map to the Ftp kind here, so this value alone cannot tell the two apart.
    /// </summary>
    public HomeShareKind Kind { get; init; }
    public SmbTarget? Smb { get; init; }
    public string WebDavUrl { get; init; } = "";
    public FtpEndpoint? Ftp { get; init; }
    public string Username { get; init; } = "";
    public string Password { get; init; } = "";
    public string Address { get; init; } = "";
    /// <summary>
    /// Defaults to an empty string rather than null, so check its length when the link names no
    /// file.
    /// </summary>
    public string PlayFileName { get; init; } = "";
}

/// <summary>对话框各个格子里要显示的内容。</summary>
public sealed class HomeShareFields
{
    public HomeShareProtocol Protocol { get; init; }
    public string HostPath { get; init; } = "";
    public string Port { get; init; } = "";
    public string Username { get; init; } = "";
    public string Password { get; init; } = "";
    public bool Ssl { get; init; }
}
