/*
 * Possible outcomes of an attempt to start caching, including disk full.
 */
namespace VelnoZo.Infrastructure;

public enum CacheStartResult
{
    Started = 0,
    Skipped = 1,
    DiskFull = 2,
    Failed = 3,
}
