namespace Melnotor.Automation.JalveRa
{
    partial class JalveRa
    {
        /// <summary>
        /// The index-th table control ("tbl", from 0) of the document's control chain.
        /// </summary>
        public dynamic GetTableCtrl2(int index)
        {
            int n = 0;
            for (dynamic ctrl = hwp.HeadCtrl; ctrl != null; ctrl = ctrl.Next)
            {
                if ((string)ctrl.CtrlID == "tbl" && n++ == index)
                {
                    return ctrl;
                }
            }
            throw new System.InvalidOperationException($"표 {index}을(를) 찾지 못했습니다(표 {n}개).");
        }

        /// <summary>
        /// Writes a line to the trace listeners of the process.
        /// </summary>
        public void log(string message)
        {
            System.Diagnostics.Trace.WriteLine(message);
        }
    }
}
