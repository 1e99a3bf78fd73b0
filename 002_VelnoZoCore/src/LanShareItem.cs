/*
 * Plain data holders. LanShareItem describes one shared video with its id, name, path, playback
 * position, duration and favorite flag. ByteWindow holds a byte range's start, end, partial flag
 * and valid flag.
 */
namespace VelnoZo.Core;

/// <summary>One video entry shared with other devices on the LAN.</summary>
public sealed class LanShareItem
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required string Path { get; init; }
    public double PositionSeconds { get; init; }
    public double DurationSeconds { get; init; }
    public bool Favorite { get; init; }
}

public readonly struct ByteWindow
{
    public long Start { get; init; }
    public long End { get; init; }
    public bool Partial { get; init; }
    public bool Valid { get; init; }
}
