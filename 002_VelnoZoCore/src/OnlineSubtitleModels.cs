/*
 * Plain data carriers for online subtitle lookup: a query of free text with optional season and
 * episode, a search pass that may add a hash, a hit describing one found file and whether it
 * matched by hash, and the outcome of unpacking a download.
 */
using System;

namespace VelnoZo.Core;

public readonly record struct OnlineSubtitleQuery(string? Text, int? Season = null, int? Episode = null);

public readonly struct SubtitleSearchPass
{
    public SubtitleSearchPass(string? hash, int? season, int? episode)
    {
        Hash = hash;
        Season = season;
        Episode = episode;
    }

    public string? Hash { get; }
    public int? Season { get; }
    public int? Episode { get; }
}

public sealed record OnlineSubtitleHit(
    string FileId,
    string Language,
    string Title,
    string Release,
    string Source,
    int Downloads,
    string FileName,
    string Format,
    bool HashMatch);

public readonly struct UnpackedSubtitle
{
    public bool Ok { get; init; }
    public bool TooLarge { get; init; }
    public byte[] Bytes { get; init; }
    public string FileName { get; init; }

    public static UnpackedSubtitle Success(byte[] bytes, string fileName) =>
        new() { Ok = true, Bytes = bytes, FileName = fileName };

    /// <summary>
    /// Failures keep Ok false but still give an empty byte array and file name, so readers need not
    /// null-check them; TooLarge marks a refusal on size.
    /// </summary>
    public static UnpackedSubtitle Fail(bool tooLarge = false) =>
        new() { TooLarge = tooLarge, Bytes = Array.Empty<byte>(), FileName = "" };
}
