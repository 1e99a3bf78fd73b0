/*
 * Mutable description of one audio track: id, title, language, and external and selected flags.
 */
namespace VelnoZo.Infrastructure;

public class AudioTrackInfo
{
    public int Id { get; set; }
    public string Title { get; set; } = "";
    public string Language { get; set; } = "";
    public bool IsExternal { get; set; }
    public bool IsSelected { get; set; }
}
