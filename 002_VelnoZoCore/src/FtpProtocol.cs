namespace VelnoZo.Core;

// FTPS 不是单独一种：它是 Ftp 加上 FtpEndpoint.Ftps。名字小写后就是地址的 scheme。
public enum FtpProtocol
{
    Ftp,
    /// <summary>
    /// Describe(FtpSiteRecord) treats any stored protocol other than "sftp" as Ftp.
    /// </summary>
    Sftp,
}
