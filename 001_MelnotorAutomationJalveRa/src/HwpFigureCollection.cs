/*
 * Collects the figure controls of a document: Add(HwpCtrl) keeps only the controls that report
 * themselves as figures, and wraps each one's code and document handle in a new HwpFigure.
 */
using System.Collections.Generic;

namespace Melnotor.Automation.JalveRa;

internal class HwpFigureCollection : List<HwpFigure>
{
    private JalveRa hwp;

    public HwpFigureCollection(JalveRa hwp)
    {
        this.hwp = hwp;
    }

    internal void Add(HwpCtrl ctrl)
    {
        if (ctrl.IsFigure())
        {
            HwpFigure item = new HwpFigure(ctrl.code.code, ctrl.hwp);
            base.Add(item);
        }
    }
}
