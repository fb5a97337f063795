/*
 * Nullable DIP values; null means nothing is stored.
 */
namespace FuGuiPet.Models;

/// <summary>桌宠窗口位置偏好（DIP），下次启动时恢复。</summary>
public sealed class WindowPrefs
{
    public double? WindowLeft { get; set; }
    public double? WindowTop { get; set; }
    public double? WindowPawX { get; set; }
}
