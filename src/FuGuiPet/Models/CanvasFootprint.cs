/*
 * Converts a cat footprint measured in unscaled page pixels into window-coordinate rectangles;
 * VisibleRectTopDown gets the cat's top from the paw baseline and then delegates to HitRect.
 */
using System.Windows;

namespace FuGuiPet.Models;

/// <summary>
/// 猫咪在页面中的足迹（缩放 1 时的页面像素）：宽度、相对猫顶 194 的上沿偏移、相对肉垫的下沿延伸、水平偏移。
/// </summary>
public readonly record struct CanvasFootprint(double Width, double Top, double Bottom, double OffsetX)
{
    /// <summary>
    /// Cat height at scale 1. The rectangle height is (156 + Bottom − Top) × scale, so Top 20,
    /// Bottom 10 and scale 2 give 292.
    /// </summary>
    private const double CatHeight = 156;

    /// <summary>命中矩形（窗口坐标）：水平居中加偏移，从 top + Top×scale 到肉垫下方 Bottom×scale。</summary>
    public Rect HitRect(double windowWidth, double top, double scale) =>
        new(windowWidth / 2 - Width * scale / 2 + OffsetX * scale,
            top + Top * scale,
            Width * scale,
            (CatHeight + Bottom - Top) * scale);

    /// <summary>以肉垫基线（猫顶 + 156×scale）给出同一足迹。</summary>
    public Rect VisibleRectTopDown(double windowWidth, double baseline, double scale) =>
        HitRect(windowWidth, baseline - CatHeight * scale, scale);
}
