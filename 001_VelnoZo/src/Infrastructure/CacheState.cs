/*
 * States of a cache, from none through recording to complete or failed.
 */
namespace VelnoZo.Infrastructure;

public enum CacheState
{
    None = 0,
    Recording = 1,
    Partial = 2,
    Complete = 3,
    Failed = 4,
}
