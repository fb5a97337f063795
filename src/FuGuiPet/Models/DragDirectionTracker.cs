/*
 * Turns per-step horizontal drag deltas into direction reports, and only reports once movement
 * against the current direction builds up; Reset clears this between drags.
 */
using System;

namespace FuGuiPet.Models;

/// <summary>拖动中的水平朝向：方向首次出现或反转（朝该方向累计几 DIP）时返回 "left"/"right"，否则 null。</summary>
public sealed class DragDirectionTracker
{
    private const double ThresholdDip = 3;
    private string? _direction;
    private double _pendingDip;

    public string? Update(double stepDxDip)
    {
        // NaN, infinite and zero steps are ignored and leave the state unchanged.
        if (!double.IsFinite(stepDxDip) || stepDxDip == 0) return null;
        var sameWay = (_direction == "right" && stepDxDip > 0) || (_direction == "left" && stepDxDip < 0);
        // If the direction is right, steps of −1 and then −2.5 add up to −3.5, which crosses the
        // threshold and reports left.
        _pendingDip = sameWay ? 0 : _pendingDip + stepDxDip;
        if (Math.Abs(_pendingDip) < ThresholdDip) return null;
        _direction = _pendingDip > 0 ? "right" : "left";
        _pendingDip = 0;
        return _direction;
    }

    public void Reset()
    {
        _direction = null;
        _pendingDip = 0;
    }
}
