/*
 * Recolours the document's text in stages: the body through a select-all, then the cells and any
 * caption of each table, then any caption of each figure. Each stage selects and then colours, and
 * Cancel drops the selection between and after the stages.
 */
using System.Windows.Forms;

namespace Melnotor.Automation.JalveRa
{
    partial class JalveRa
    {
        internal void SetFontColorAll(HwpColor color)
        {
            MoveDocStart();
            SelectAll();
            SetFontColor(color);
            Cancel();

            var ctrls = GetCtrls();

            HwpTableCollection tables = ctrls.GetTables();
            foreach (HwpTable tbl in tables)
            {
                tbl.SelectCells();
                SetFontColor(color);
                if (tbl.HasCaption())
                {
                    tbl.SelectCaption();
                    SetFontColor(color);
                }
            }

            HwpFigureCollection figures = ctrls.GetFigures();
            foreach (HwpFigure fig in figures)
            {
                if (fig.HasCaption())
                {
                    fig.SelectCaption();
                    SetFontColor(color);
                }
            }
            Cancel();
        }
    }
}
