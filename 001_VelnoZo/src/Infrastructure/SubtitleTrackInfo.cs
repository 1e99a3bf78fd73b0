namespace VelnoZo.Infrastructure;

// 字幕轨和音轨是同一种行：编号、标题、语言、是否外挂、是否选中。
public class SubtitleTrackInfo : AudioTrackInfo
{
}
