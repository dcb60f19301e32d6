/*
 * Turns option names into integer codes by passing each string argument, unchanged, to the
 * same-named member of the shared hwp field and returning its int result as is. Nothing here
 * checks, caches or converts the input, so what each name maps to is decided entirely by hwp.
 */
using Microsoft.CSharp.RuntimeBinder;
using System.Runtime.Versioning;

namespace Melnotor.Automation.JalveRa;

public partial class HwpObject
{
    /// <summary>
    /// These print lookups have no try/catch, so any exception thrown by hwp reaches the caller.
    /// </summary>
    public int PrintRange(string PrintRange)
    {
        return hwp.PrintRange(PrintRange);
    }
    public int PrintType(string PrintMethod)
    {
        return hwp.PrintType(PrintMethod);
    }
    public int PrintDevice(string PrintDevice)
    {
        return hwp.PrintDevice(PrintDevice);
    }

    /// <summary>
    /// Paragraph and layout lookups work the same way: a null or unrecognised name goes straight to
    /// hwp.
    /// </summary>
    public int LineSpacingMethod(string LineSpacing)
    {
        return hwp.LineSpacingMethod(LineSpacing);
    }
    public int BreakWordLatin(string BreakLatinWord)
    {
        return hwp.BreakWordLatin(BreakLatinWord);
    }
    public int TextAlign(string TextAlign)
    {
        return hwp.TextAlign(TextAlign);
    }
    public int HeadType(string HeadingType)
    {
        return hwp.HeadType(HeadingType);
    }
    public int AutoNumType(string autonum)
    {
        return hwp.AutoNumType(autonum);
    }
    public int PageNumPosition(string pagenumpos)
    {
        return hwp.PageNumPosition(pagenumpos);
    }
    public int GridMethod(string GridMethod)
    {
        return hwp.GridMethod(GridMethod);
    }
    public int GridViewLine(string GridViewLine)
    {
        return hwp.GridViewLine(GridViewLine);
    }
    public int DrawAspect(string DrawAspect)
    {
        return hwp.DrawAspect(DrawAspect);
    }
    public int CellApply(string CellApply)
    {
        return hwp.CellApply(CellApply);
    }
    public int SubtPos(string SubtPos)
    {
        return hwp.SubtPos(SubtPos);
    }
    /// <summary>
    /// Every method reads hwp when it is called, so hwp must be set before any of these methods
    /// runs.
    /// </summary>
    public int ImageFormat(string ImageFormat)
    {
        return hwp.ImageFormat(ImageFormat);
    }
}
