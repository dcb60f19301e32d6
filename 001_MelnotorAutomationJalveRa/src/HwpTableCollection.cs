/*
 * Wraps each table control passed to Add as an HwpTable. Controls that are not tables are ignored.
 */
using System.Collections.Generic;

namespace Melnotor.Automation.JalveRa;

internal class HwpTableCollection : List<HwpTable>
{
    private JalveRa hwp;

    public HwpTableCollection(JalveRa hwp)
    {
        this.hwp = hwp;
    }

    internal void Add(HwpCtrl ctrl)
    {
        if (ctrl.IsTable())
        {
            HwpTable item = new HwpTable(ctrl.code.code, ctrl.hwp);
            base.Add(item);
        }
    }
}
