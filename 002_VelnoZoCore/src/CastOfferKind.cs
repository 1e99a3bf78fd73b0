namespace VelnoZo.Core;

/// <summary>
/// MenuEnabled is false only for Unsupported. None and Missing still enable the menu.
/// </summary>
public enum CastOfferKind
{
    /// <summary>还没有打开片子。</summary>
    None,
    /// <summary>网络盘、磁力这类不能直接投的来源。</summary>
    Unsupported,
    /// <summary>电视自己能打开的 http(s) 链接。</summary>
    DirectUrl,
    /// <summary>本机文件，要先在局域网里提供出来。</summary>
    LocalFile,
    /// <summary>文件已经不在。</summary>
    Missing,
}
