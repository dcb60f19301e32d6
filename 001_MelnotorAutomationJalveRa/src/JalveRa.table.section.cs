/*
 * Table wraps the control the automation object reports as ParentCtrl, rebuilt on every read.
 */
using System.Windows.Forms;

namespace Melnotor.Automation.JalveRa
{
    partial class JalveRa
    {
        public HwpTable Table
        {
            get
            {
                return new HwpTable(hwp.ParentCtrl,
                    this);
            }
        }
    }
}
