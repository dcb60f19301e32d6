/*
 * Holds HwpCtrl items tied to one JalveRa instance, hands that instance to the figure and table
 * collections it builds, and reorders its items in place by control number or Lpp.list.
 */
using System.Collections.Generic;
using static Melnotor.Automation.JalveRa.JalveRa;

namespace Melnotor.Automation.JalveRa
{
    public class HwpCtrlCollection : List<HwpCtrl>
    {
        private JalveRa hwp;
        public HwpCtrlCollection(JalveRa hwp)
        {
            this.hwp = hwp;
        }

        internal HwpFigureCollection GetFigures()
        {
            // Every item is copied in list order with no filtering by kind.
            var results = new HwpFigureCollection(hwp);
            foreach (var item in this)
            {
                results.Add(item);
            }

            return results;
        }

        internal HwpTableCollection GetTables()
        {
            var results = new HwpTableCollection(hwp);
            foreach (var item in this)
            {
                results.Add(item);
            }

            return results;
        }

        internal void SortByCtrlNumber()
        {
            // List.Sort is unstable, so controls with equal ctrlNumber may swap places.
            this.Sort((x, y) => x.ctrlNumber.CompareTo(y.ctrlNumber));

        }
        private void SortByList()
        {
            this.Sort((x, y) => x.Lpp.list.CompareTo(y.Lpp.list));

        }
    }
}
