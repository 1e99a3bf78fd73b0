/*
 * Names the kinds of source a media item can play from.
 */
namespace VelnoZo.Core;

// 名字会写进设置和同步行，再按名字读回：只加不改。
public enum PlaybackSourceKind
{
    Empty,
    LocalFile,
    HttpUrl,
    HlsUrl,
    Magnet,
    RemoteFile,
}
