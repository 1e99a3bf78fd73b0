using System;

namespace VelnoZo.Infrastructure;

/// <summary>What an opened magnet hands the player: the loopback relay URL or the finished file.</summary>
public sealed class MagnetOpenResult
{
    /// <summary>
    /// Both strings default to empty rather than null.
    /// </summary>
    public string PlayUrl { get; init; } = "";
    public string FileName { get; init; } = "";
}

/// <summary>One video of a many-file magnet, offered in the file picker.</summary>
public sealed class MagnetFileChoice
{
    public int Index { get; init; }
    public string Name { get; init; } = "";
    public long Length { get; init; }
}

/// <summary>A magnet could not be played; the message is shown to the user as it is.</summary>
public sealed class MagnetPlaybackException : Exception
{
    public MagnetPlaybackException(string message) : base(message)
    {
    }
}
