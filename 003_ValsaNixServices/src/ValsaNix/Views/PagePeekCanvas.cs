using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace ValsaNix.Views;

/// <summary>페이지 넘김 재생의 본문 — 앞 쪽·맞는 쪽·뒤 쪽을 한 덩어리로 쌓아 그린다.</summary>
/// <remarks>
/// 세 쪽은 같은 축척으로 그린다. 맞는 쪽은 통째로 보이고, 앞 쪽은 아래쪽만, 뒤 쪽은 위쪽만
/// 남는 높이 안에서 보인다.
/// </remarks>
public sealed class PagePeekCanvas : FrameworkElement
{
    /// <summary>본문이 테두리와 떨어진 가장자리.</summary>
    private const double Edge = 6;

    /// <summary>머리말 높이 — 몇 쪽의 몇 번째인가.</summary>
    private const double HeadHeight = 15;

    /// <summary>칸 사이 여백.</summary>
    private const double Gap = 4;

    /// <summary>보일 쪽들과 표시를 정하고 다시 그린다.</summary>
    public void Show(LayoutPagePresentation before, LayoutPagePresentation shown, LayoutPagePresentation after, int caretPage, string? caret, IReadOnlySet<string> picked, bool faded, string? message = null)
    {
        _before = before;
        _shown = shown;
        _after = after;
        _caretPage = caretPage;
        _caret = caret;
        _picked = picked;
        _faded = faded;
        _message = message;
        // Slots must be rebuilt before the redraw, since OnRender and HitTest read only Slots.
        Place();
        InvalidateVisual();
    }

    public IReadOnlyList<Slot> Slots { get; private set; } = [];

    /// <summary>커서가 올라간 말 — 바뀌면 다시 그린다.</summary>
    public string? Hover
    {
        get => _hover;
        set
        {
            // Setting the same key again skips the redraw.
            if (_hover == value) return;
            _hover = value;
            InvalidateVisual();
        }
    }

    protected override void OnRenderSizeChanged(SizeChangedInfo info)
    {
        base.OnRenderSizeChanged(info);
        // Slots depend on the actual size, so they are recomputed on every resize.
        Place();
    }

    /// <summary>위아래에 앞 쪽·뒤 쪽을 붙일 자리를 남기고 가운데 칸의 축척을 정한다.</summary>
    /// <remarks>
    /// 가운데 칸은 폭에 맞춘 축척으로 두고, 이웃한 쪽마다 그 높이의 1/3이 함께 들어가지 않으면
    /// 축척을 줄인다. 남는 세로는 앞·뒤 쪽이 나누되 각 쪽은 적어도 1/3이 보인다.
    /// 한 덩이에서 쪽을 서로 다른 축척으로 그리면 캔버스의 mm 좌표는 어긋난다.
    /// </remarks>
    private void Place()
    {
        var slots = new List<Slot>();
        // Zero or negative size yields empty slots, so HitTest returns null and OnRender shows the
        // message.
        if (_shown is null || ActualWidth <= Edge * 2 || ActualHeight <= 0)
        {
            Slots = slots;
            return;
        }
        var width = ActualWidth - Edge * 2;
        var h = _shown.CanvasBounds;
        // This reserves one header per present page, both edges and the top gap, before any page
        // height is given out.
        var headroom = HeadHeight * (1 + (_before is not null ? 1 : 0) + (_after is not null ? 1 : 0)) + Edge * 2 + Gap;      // 머리말들 + 가장자리와 여백

        // 폭에 맞춘 축척이 세로에 넘치면, 이웃한 쪽의 1/3씩과 함께 세로에 들어가도록 줄인다.
        var preferred = width / h.Width;
        var neighbors = (_before is not null ? 1 : 0) + (_after is not null ? 1 : 0);
        if (h.Height * preferred * (1 + neighbors / 3.0) > ActualHeight - headroom)
            preferred = Math.Max(0.05, (ActualHeight - headroom) / (h.Height * (1 + neighbors / 3.0)));
        var scale = preferred;
        var shownHeight = h.Height * scale;
        var extra = Math.Max(0, ActualHeight - headroom - shownHeight);
        var top = Gap;                                                                   // 맨 위 칸 안쪽의 여백
        var x = Edge + (width - h.Width * scale) / 2;

        // 앞 쪽 — 맞는 쪽에 이어지는 아래쪽만
        if (_before is { } b)
        {
            var bh = b.CanvasBounds;
            var bheight = bh.Height * scale;                                             // 적어도 쪽의 1/3은 보인다
            // The lower bound is Math.Min(bheight, bheight / 3) so that min never exceeds max,
            // which Math.Clamp would reject. With two neighbours the spare height is split in
            // half.
            var keep = Math.Clamp(neighbors == 2 ? extra / 2 : extra, Math.Min(bheight, bheight / 3), bheight);
            var head = new Rect(Edge, top, width, HeadHeight);
            top += HeadHeight;
            // The source keeps only the bottom keep/scale of the page, so the part shown runs
            // straight into the page that follows.
            slots.Add(new Slot(b, Part.Before, new Rect(bh.Left, bh.Bottom - keep / scale, bh.Width, keep / scale), new Rect(x, top, bh.Width * scale, keep), head, scale));
            top += keep + Gap;
        }

        // 맞는 쪽
        var shownHead = new Rect(Edge, top, width, HeadHeight);
        top += HeadHeight;
        var shownSlot = new Slot(_shown, Part.Shown, h, new Rect(x, top, h.Width * scale, shownHeight), shownHead, scale);
        slots.Add(shownSlot);
        top += shownHeight + Gap;

        // 뒤 쪽 — 맞는 쪽에 이어지는 쪽 머리부터
        if (_after is { } af)
        {
            var ah = af.CanvasBounds;
            var aheight = ah.Height * scale;
            // This is also capped by the height left below the shown page. The one-third floor
            // still wins, so this slot can run past the bottom edge.
            var keep = Math.Clamp(Math.Min(neighbors == 2 ? extra / 2 : extra, ActualHeight - top - HeadHeight - Gap), Math.Min(aheight, aheight / 3), aheight);
            var head = new Rect(Edge, top, width, HeadHeight);
            top += HeadHeight;
            // The source starts at the page top, so only its head shows.
            slots.Add(new Slot(af, Part.After, new Rect(ah.Left, ah.Top, ah.Width, keep / scale), new Rect(x, top, ah.Width * scale, keep), head, scale));
        }

        Slots = slots;
    }

    /// <summary>캔버스 점에 놓인 칸과 말. 머리말이면 말 없이 칸만 돌려준다.</summary>
    public (Slot Slot, bool Head, string? Key)? HitTest(Point at)
    {
        foreach (var s in Slots)
        {
            // The header is tested before the page area and returns no key.
            if (s.Head.Contains(at)) return (s, true, null);
            if (!s.Target.Contains(at)) continue;
            var mm = ToPage(s, at);
            // Text lines win over pictures. Among pictures the last one containing the point is
            // taken, as it is drawn on top.
            var key = PageLayoutDrawing.HitAt(s.Page, mm)?.ParagraphKey               // 글줄
                      ?? s.Page.Pictures.LastOrDefault(p => p.Bounds.Contains(mm))?.Picture.ParagraphKey;   // 그림 — 겹치면 나중 그림이 앞
            return (s, false, key);
        }
        return null;
    }

    /// <summary>캔버스 점을 쪽 좌표로 옮긴다.</summary>
    public static Point ToPage(Slot slot, Point at) => new(
        slot.Source.Left + (at.X - slot.Target.Left) / slot.Scale,
        slot.Source.Top + (at.Y - slot.Target.Top) / slot.Scale);

    /// <summary>쪽 좌표 점을 캔버스로 옮긴다.</summary>
    public static Point ToCanvas(Slot slot, Point mm) => new(
        slot.Target.Left + (mm.X - slot.Source.Left) * slot.Scale,
        slot.Target.Top + (mm.Y - slot.Source.Top) * slot.Scale);

    /// <summary>말의 줄들을 덮은 자리.</summary>
    public static Rect AreaOf(Slot slot, string key)
    {
        var union = Rect.Empty;
        foreach (var line in slot.Page.Lines.Where(h => h.ParagraphKey == key))
            union.Union(line.ParagraphBounds.IsEmpty ? line.Bounds : line.ParagraphBounds);
        if (union.IsEmpty) return union;
        var area = new Rect(ToCanvas(slot, union.TopLeft), ToCanvas(slot, union.BottomRight));
        // The 1.5 margin keeps the outline off the text. It can grow past the slot, which the
        // intersect trims.
        area.Inflate(1.5, 1.5);
        // 잘린 쪽의 보이지 않는 줄도 이 말에 속하니 칸으로 잘라낸다
        return Rect.Intersect(area, slot.Target);
    }

    protected override void OnRender(DrawingContext dc)
    {
        // The transparent fill makes the whole element hit-testable, not only the drawn parts.
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));
        var culture = CultureInfo.GetCultureInfo("ko-KR");
        var typeface = new Typeface(new FontFamily("Malgun Gothic"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
        var bold = new Typeface(new FontFamily("Malgun Gothic"), FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);
        var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;

        // There are no slots when there is no shown page or the size is too small. Only the
        // message is shown then, or nothing if it is null.
        if (Slots.Count == 0)
        {
            var notice = new FormattedText(_message ?? "", culture, FlowDirection.LeftToRight, typeface, 12, HeadInk, dpi) { MaxTextWidth = Math.Max(10, ActualWidth - 24), TextAlignment = TextAlignment.Center };
            dc.DrawText(notice, new Point(12, Math.Max(12, ActualHeight / 3)));
            return;
        }

        foreach (var slot in Slots)
        {
            var shown = slot.Part == Part.Shown;

            // 머리 — 맞는 쪽이 또렷하고 이웃한 쪽은 옅게
            var label = $"{slot.Page.Page.Page}쪽{(slot.Page.Page.Page == _caretPage ? " · 커서" : "")}{(shown ? "" : slot.Part == Part.Before ? "  ▲ 앞 쪽" : "  ▼ 뒤 쪽")}";
            dc.DrawText(new FormattedText(label, culture, FlowDirection.LeftToRight, shown ? bold : typeface, 11, shown ? ShownInk : HeadInk, dpi), new Point(slot.Head.Left + 2, slot.Head.Top + 1));

            // 쪽과 표시
            dc.PushClip(new RectangleGeometry(slot.Target));
            // Translate is pushed before scale, so page points are scaled first and then moved.
            // Source.TopLeft lands on Target.TopLeft, the same mapping as ToCanvas.
            dc.PushTransform(new TranslateTransform(slot.Target.Left - slot.Source.Left * slot.Scale, slot.Target.Top - slot.Source.Top * slot.Scale));
            dc.PushTransform(new ScaleTransform(slot.Scale, slot.Scale));
            // The whole page is drawn at its own bounds. The clip pushed above leaves only the
            // Source part visible.
            dc.DrawImage(slot.Page.Image, slot.Page.CanvasBounds);                       // 쪽의 원본 안으로 옮겨 그린다 — 이웃한 쪽도 같은 식
            dc.Pop();
            dc.Pop();

            // The draw order is picked, then hover, then caret, then fade, so later marks lie over
            // earlier ones. The fade covers them all.
            foreach (var key in _picked)
            {
                var area = AreaOf(slot, key);
                if (!area.IsEmpty) dc.DrawRectangle(PickFill, PickPen, area);
            }
            if (_hover is not null)
            {
                var area = AreaOf(slot, _hover);
                if (!area.IsEmpty) dc.DrawRectangle(HoverFill, HoverPen, area);
            }
            // The caret paragraph is marked only on the caret page, even if the same key appears
            // on a neighbour.
            if (_caret is not null && slot.Page.Page.Page == _caretPage)
            {
                var area = AreaOf(slot, _caret);
                if (!area.IsEmpty)
                {
                    dc.DrawRectangle(CaretFill, CaretPen, area);
                    // The bar sits 5 left of the paragraph but is pushed back inside the slot's
                    // left edge.
                    dc.DrawRectangle(CaretBrush, null, new Rect(Math.Max(slot.Target.Left, area.Left - 5), area.Top, 3, area.Height));   // 커서의 세로줄 — 말 머리에 선다
                }
            }
            if (_faded) dc.DrawRectangle(Fade, null, slot.Target);

            // This pops the clip, so picked, hover, caret and fade marks never spill outside the
            // slot.
            dc.Pop();

            dc.DrawRectangle(null, PagePen, slot.Target);
            if (slot.Part == Part.Before)
            {
                // 위쪽이 잘린 흔적
                if (slot.Source.Top > slot.Page.CanvasBounds.Top + .01)
                    dc.DrawLine(CutPen, slot.Target.TopLeft, slot.Target.TopRight);
            }
            if (slot.Part == Part.After)
            {
                // 아래쪽이 잘린 흔적
                if (slot.Source.Bottom < slot.Page.CanvasBounds.Bottom - .01)
                    dc.DrawLine(CutPen, slot.Target.BottomLeft, slot.Target.BottomRight);
            }
        }
    }

    private static readonly Brush HeadInk = Freeze(new SolidColorBrush(Color.FromRgb(0x6B, 0x72, 0x80)));
    private static readonly Brush ShownInk = Freeze(new SolidColorBrush(Color.FromRgb(0x1F, 0x29, 0x37)));
    private static readonly Brush CaretBrush = Freeze(new SolidColorBrush(Color.FromRgb(0x25, 0x63, 0xEB)));
    private static readonly Brush CaretFill = Freeze(new SolidColorBrush(Color.FromArgb(38, 37, 99, 235)));
    private static readonly Brush HoverFill = Freeze(new SolidColorBrush(Color.FromArgb(48, 14, 165, 233)));
    private static readonly Brush PickFill = Freeze(new SolidColorBrush(Color.FromArgb(85, 245, 158, 11)));
    private static readonly Brush Fade = Freeze(new SolidColorBrush(Color.FromArgb(153, 248, 250, 252)));
    private static readonly Brush Cut = Freeze(new SolidColorBrush(Color.FromRgb(0xCB, 0xD5, 0xE1)));
    private static readonly Pen CaretPen = Freeze(new Pen(CaretBrush, 1.6));
    private static readonly Pen HoverPen = Freeze(new Pen(Freeze(new SolidColorBrush(Color.FromRgb(0x0E, 0xA5, 0xE9))), 1));
    private static readonly Pen PickPen = Freeze(new Pen(Freeze(new SolidColorBrush(Color.FromRgb(0xD9, 0x77, 0x06))), 1));
    private static readonly Pen CutPen = Freeze(new Pen(Cut, 1) { DashStyle = DashStyles.Dash });
    private static readonly Pen PagePen = Freeze(new Pen(Freeze(new SolidColorBrush(Color.FromRgb(0xD1, 0xD5, 0xDB))), 1));

    public enum Part { Before, Shown, After }

    private static T Freeze<T>(T f) where T : Freezable { f.Freeze(); return f; }

    public sealed record Slot(LayoutPagePresentation Page, Part Part, Rect Source, Rect Target, Rect Head, double Scale);
    private LayoutPagePresentation? _before, _shown, _after;
    private string? _caret;
    private string? _hover;
    private IReadOnlySet<string> _picked = new HashSet<string>();
    private bool _faded;
    private string? _message;
    private int _caretPage;
}
