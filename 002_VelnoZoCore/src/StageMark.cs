/*
 * Sizing and timing math for the two stage marks; each side is a fraction of the shorter edge,
 * clamped.
 */
namespace VelnoZo.Core;

// 播放区上两个大标记的尺寸：空播放区的品牌标，暂停时中间的暂停标。
public static class StageMark
{
    // 暂停标：淡入 180ms，停留到 1380ms，再淡出。
    public const int PauseFadeInMs = 180;
    public const int PauseHoldMs = 1380;
    public const int PauseTotalMs = 1600;

    public static double EmptyFittedSide(double width, double height)
        => Math.Clamp(Math.Min(width, height) * 0.3, 48, 220);

    /// <summary>
    /// Example: 400×300 gives 300×0.22 = 66, inside 64–180.
    /// </summary>
    public static double PauseSide(double width, double height)
        => Math.Clamp(Math.Min(width, height) * 0.22, 64, 180);

    // 某一时刻暂停标的不透明度；0 表示已经放完。
    public static double PauseOpacity(double elapsedMs)
    {
        if (elapsedMs <= 0 || elapsedMs >= PauseTotalMs) return 0;
        if (elapsedMs < PauseFadeInMs) return elapsedMs / PauseFadeInMs;
        if (elapsedMs < PauseHoldMs) return 1;
        // Fade-out lasts 220ms: at 1490ms opacity is 1 − 110/220 = 0.5.
        return 1 - (elapsedMs - PauseHoldMs) / (PauseTotalMs - PauseHoldMs);
    }
}
