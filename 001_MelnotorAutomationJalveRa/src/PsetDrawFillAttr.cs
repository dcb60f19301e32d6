/*
 * Fill-attribute names valued 0 to 14: Type first, then four window-brush entries, then ten
 * Gradation entries ending with GradationBrush.
 */
using System;

namespace Melnotor.Automation.JalveRa
{
    public enum PsetDrawFillAttr
    {
        Type,
        WinBrushFaceColor,
        WinBrushHatchColor,
        WinBrushFaceStyle,
        WindowsBrush,
        GradationType,
        GradationCenterX,
        GradationCenterY,
        GradationAngle,
        GradationStep,
        GradationIndexPos,
        GradationStepCenter,
        GradationColorNum,
        GradationColor,
        GradationBrush
    }
}
