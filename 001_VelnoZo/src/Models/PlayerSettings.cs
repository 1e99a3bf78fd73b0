/*
 * Process-wide static toggles for window and taskbar display options, each defaulting to on.
 */
namespace VelnoZo.Models;

public static class PlayerSettings
{
    public static bool SnapWindow { get; set; } = true;
    public static bool Border { get; set; } = true;
    public static bool TitleBar { get; set; } = true;
    public static bool TaskbarProgress { get; set; } = true;
}
