namespace ValsaNix.Services;

// 줄·쪽·그림 채점의 람다가 함께 쓰는 값과 그 판정.
public static partial class OutlineGrader
{
    /// <summary>한 줄의 글자 맞추기: 그 줄의 범위, 읽은 글과 바라는 글.</summary>
    private sealed class LineWord
    {
        public LineScope lineScope;
        public string text;
        public string wanted;
    }

    /// <summary>쪽 판정이 가리키는 바깥 범위: 채점하는 쪽과 문서 전체의 그림·경로.</summary>
    private sealed class GradedPage
    {
        public PageOutline page;
        public CoreScope core;
    }

    /// <summary>GradeCore 전체 범위: PDF에서 읽은 쪽별 그림과 경로 상자.</summary>
    private sealed class CoreScope
    {
        public Dictionary<int, List<(double Left, double Top, double Right, double Bottom)>>? images;
        public Dictionary<int, List<(double, double, double, double)>>? paths;
    }

    /// <summary>줄 하나의 범위: 그 줄과 그 줄이 놓인 쪽의 범위.</summary>
    private sealed class LineScope
    {
        public OutlineLine line;
        public PageGradeScope pageScope;
    }

    private sealed partial class PageGradeScope
    {
        public List<(double Y, string FlatKey, double[] Value, double[] Feature)> runs;
        public List<bool[]> used;
        public List<PdfPrecisePlacement.LineBand> pageBands;
        public GradedPage gradedPage;
    }

    /// <summary>OwnInk의 범위: 줄과 그 둘레를 2씩 넓힌 상자.</summary>
    private sealed class OwnInkScope
    {
        public PageGradeScope pageScope;
        public OutlineLine line;
        public double l;
        public double r;
        public double t;
        public double b;

        // A run matches the line when its baseline lies in the widened box and it still holds an
        // unclaimed letter inside it.
        internal bool MatchesRun(((double, string, double[], double[]) x, int ri) e) =>
            e.x.Item1 >= t && e.x.Item1 <= b
            && Enumerable.Range(0, Math.Min(e.x.Item2.Length, Math.Min(e.x.Item3.Length, e.x.Item4.Length)))
                .Any(i => !char.IsWhiteSpace(e.x.Item2[i]) && e.x.Item3[i] >= l && e.x.Item4[i] <= r && !pageScope.used[e.ri][i]);

        // A path or image piece lying wholly inside the widened box.
        internal bool LiesInBox((double, double, double, double) q) =>
            q.Item1 >= l && q.Item3 <= r && q.Item2 >= t && q.Item4 <= b;
    }

    /// <summary>PartInk의 범위: 줄, 넓힌 상자, 읽은 글자 구간과 글자가 글의 끝인지(tail).</summary>
    private sealed class PartInkScope
    {
        public OutlineLine line;
        public double l;
        public double r;
        public double t;
        public double b;
        public bool tail;
        public double ts;
        public double te;

        // A run whose baseline lies in the widened box.
        internal bool RunInBox((double, string, double[], double[]) run) => run.Item1 >= t && run.Item1 <= b;

        // A path or image piece lying wholly inside the widened box.
        internal bool LiesInBox((double, double, double, double) q) =>
            q.Item1 >= l && q.Item3 <= r && q.Item2 >= t && q.Item4 <= b;

        // A piece on the side of the letters where the rest of the text is drawn: before the
        // letters when they end the text, after them when they start it.
        internal bool OnRestSide((double, double, double, double) q) => tail ? q.Item1 < ts : q.Item3 > te;
    }

    private sealed partial class LineBandScope
    {
        public LineWord word;
        public Func<(double, double), bool>? middleInBoxCache;
    }

    private sealed partial class ExpectedBox
    {
        // Group members: images inside the expected box grown by 2, of a visible size.
        internal bool InGrownBox((double Left, double Top, double Right, double Bottom) i) =>
            i.Left >= l - 2 && i.Top >= t - 2 && i.Right <= r + 2 && i.Bottom <= b + 2;

        internal bool HasVisibleSize((double Left, double Top, double Right, double Bottom) i) =>
            (i.Right - i.Left) * (i.Bottom - i.Top) >= 0.01 * area;

        // A single picture: an image overlapping the expected box over at least half of the
        // smaller of the two areas.
        internal bool OverlapsHalf((double Left, double Top, double Right, double Bottom) i) =>
            Math.Max(0, Math.Min(i.Right, r) - Math.Max(i.Left, l)) * Math.Max(0, Math.Min(i.Bottom, b) - Math.Max(i.Top, t))
            >= 0.5 * Math.Min(area, Math.Max(1e-06, (i.Right - i.Left) * (i.Bottom - i.Top)));

        // The offset of an image from the expected box: its largest edge difference.
        internal double EdgeOffset((double, double, double, double) i) =>
            new[] { i.Item1 - l, i.Item2 - t, i.Item3 - r, i.Item4 - b }.Max(Math.Abs);

        // A clipped picture prints only inside its box: images lying within it (0.3).
        internal bool InsideClipBox((double, double, double, double) i) =>
            i.Item1 >= l - 0.3 && i.Item2 >= t - 0.3 && i.Item3 <= r + 0.3 && i.Item4 <= b + 0.3;
    }
}
