/*
 * Decides whether a candidate table control in the automation document holds exactly the expected
 * cells, and finds where each one sits. The returned delegate reads the candidate's anchor and
 * cells, then walks list IDs from the first cell's list. For each list it places the caret there,
 * reads the cell name from the status indicator, and checks that the enclosing table is the
 * candidate. It also compares normalized text. A full match yields the list position of each
 * expected cell index plus the anchor; otherwise it yields null.
 */
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using ValsaNix.Models;

namespace ValsaNix.Services;

public sealed partial class OriginalFormComRunner
{
    #region 표 후보 셀 위치 매칭
    private static Func<dynamic, (Dictionary<int, Position> Positions, (int, int, int) Anchor)?> CreateTableCandidateMatcher(
        dynamic hwp,
        Dictionary<(int Row, int Column), OriginalFormCell> expected)
    {
        return candidateObject =>
        {
            (int, int, int) anchor;
            List<(Position, string)> cells;
            try
            {
                anchor = Anchor(candidateObject.GetAnchorPos(0));
                cells = ReadTableCells(hwp, candidateObject, 1);
            }
            catch (COMException)
            {
                // A COM failure while reading the candidate rejects it instead of throwing.
                return null;
            }

            if (cells.Count == 0) return null;

            Dictionary<int, Position> positions = new();
            bool mismatch = false;
            int failures = 0;
            int sectionCount = 0, sectionNumber = 0, pageNumber = 0, columnNumber = 0, lineNumber = 0, charPosition = 0;
            short overwrite = 0;
            string? cellName = null;

            // The loop ends once every expected cell is found, after 400 failures in a row, or on
            // the first mismatch.
            for (int i = cells[0].Item1.List; positions.Count < expected.Count && failures < 400 && !mismatch; i++)
            {
                if (!(bool)hwp.SetPos(i, 0, 0) || GetPosition(hwp).List != i)
                {
                    failures++;
                    continue;
                }

                hwp.KeyIndicator(out sectionCount, out sectionNumber, out pageNumber, out columnNumber, out lineNumber, out charPosition, out overwrite, out cellName);
                Match address = CellAddress.Match(cellName ?? "");
                if (!address.Success)
                {
                    failures++;
                    continue;
                }

                dynamic parent = hwp.ParentCtrl;
                // Comparing anchors keeps cells of some other table from counting toward this
                // candidate.
                if (parent == null || (string)parent.CtrlID != "tbl" || !anchor.Equals(Anchor(parent.GetAnchorPos(0))))
                {
                    failures++;
                    continue;
                }

                // Resetting here makes the 400 limit count only consecutive failures.
                failures = 0;
                // Column letters are read in base 26, so "AB" gives (1*26+2)-1 = 27 and "B3" gives
                // column 1, row 2.
                int column = address.Groups[1].Value.Aggregate(0, (n, ch) => n * 26 + ch - 'A' + 1) - 1;
                int row = int.Parse(address.Groups[2].Value) - 1;
                // A missing, duplicate or differently worded cell rejects the whole candidate.
                if (!expected.TryGetValue((row, column), out OriginalFormCell? cell) ||
                    positions.ContainsKey(cell.Index) ||
                    OriginalFormJob.Normalize(ReadTextAt(hwp, i)) != OriginalFormJob.Normalize(cell.Text))
                {
                    mismatch = true;
                    break;
                }

                positions[cell.Index] = new Position(i, 0, 0);
            }

            if (mismatch || positions.Count != expected.Count) return null;
            return (positions, anchor);
        };
    }
    #endregion
}
