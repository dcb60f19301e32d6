namespace ValsaNix.Services.Balance;



/// <summary>
/// <c>balance-block</c> – one laid-out block: its anchor, kind, start page and vertical
/// extent, with optional role, spacing, lines, flags, picture, average character width
/// and table descriptor.
/// </summary>
public sealed record BalanceBlock(
    BalanceAnchor Anchor,
    string Kind,
    int Page,
    double YMm,
    double HeightMm,
    BalanceRole? Role = null,
    double SpaceBeforeMm = 0,
    double SpaceAfterMm = 0,
    IReadOnlyList<BalanceLine>? Lines = null,
    BalanceFlags? Flags = null,
    BalancePicture? Picture = null,
    double? AvgCharMm = null,
    BalanceTable? Table = null)
{
    /// <summary>Whether the block is of kind <c>blank</c>.</summary>
    public bool Blank => Kind == "blank";

    /// <summary>Whether the block is of kind <c>heading</c>.</summary>
    public bool Heading => Kind == "heading";

    /// <summary>The page the block ENDS on: the latest page of its lines, never before the
    /// page it starts on.</summary>
    public int LastPage => Lines is { Count: > 0 } lines
        ? Math.Max(Page, lines.Max(l => l.Page))
        : Page;

    /// <summary>Whether the block spans <paramref name="page"/>.</summary>
    public bool On(int page) => page >= Page && page <= LastPage;
}
