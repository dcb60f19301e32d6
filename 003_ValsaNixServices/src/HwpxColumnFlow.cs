namespace ValsaNix.Services;

/// <summary>
/// 다단 본문의 단-흐름 상태 (99 §3.1, 규칙 19·39): 줄 세로위치가 직전보다 위(줄바꿈=단 넘김)인 줄을
/// 다음 단에 둔다. ColumnBreakBefore(단 나누기)면 강제로 다음 단.
/// </summary>
public sealed class HwpxColumnFlow
{
    /// <summary>줄의 세로위치가 직전 줄과 정확히 같고 직전 줄에 높이가 있으면 다음 단으로 넘긴다. true=새 규칙, false=기존 규칙.</summary>
    public static bool EqualTopNextColumn { get; set; } = true;

    private int _previousTop = -1;
    private int _previousHeight;
    private int _section = -1;

    public HwpxColumns Columns { get; private set; } = HwpxColumns.One;
    public int Column { get; set; }

    public enum Step { Same, NextColumn, NextPage }

    /// <summary>문단·줄마다 한 번씩 호출해 단을 정한다. 반환값은 단·쪽 넘김 여부.</summary>
    public Step Next(HwpxLayoutParagraph p, int line)
    {
        var step = Step.Same;
        // A line counts as dropped when it sits higher than the previous line; with several
        // columns, an equal top after a line with height also counts, except on a paragraph's
        // first line that sets new columns.
        var drop = line < p.Lines.Count && (p.Lines[line].VertPos < _previousTop
            || (EqualTopNextColumn && Columns.Count > 1 && _previousHeight > 0 && p.Lines[line].VertPos == _previousTop && (line != 0 || p.Columns is null)));
        if (line == 0)
        {
            if (p.Section != _section)
            {
                // 새 구역: 단 지정은 구역별로 따로 있다.
                Columns = HwpxColumns.One;
                Column = 0;
                _section = p.Section;
            }
            // Breaks are ignored for the very first line, since -1 means nothing was placed yet.
            if (p.PageBreakBefore && _previousTop >= 0)
            {
                Column = 0;
                step = Step.NextPage;
            }
            else if (p.ColumnBreakBefore && _previousTop >= 0 || drop)
                step = Advance();
            // New column settings apply after the advance and restart at column zero.
            if (p.Columns is { } c)
            {
                Columns = c;
                Column = 0;
            }
        }
        else if (drop)
            step = Advance();
        if (line < p.Lines.Count)
        {
            _previousTop = p.Lines[line].VertPos;
            _previousHeight = p.Lines[line].VertSize;
        }
        return step;
    }

    public void SetTop(int top)
    {
        _previousTop = top;
        // Zero height stops an equal top from counting as a column drop.
        _previousHeight = 0;
    }

    private Step Advance()
    {
        if (Column + 1 < Columns.Count)
        {
            Column++;
            return Step.NextColumn;
        }
        // Past the last column, flow wraps to the first column of a new page.
        Column = 0;
        return Step.NextPage;
    }
}
