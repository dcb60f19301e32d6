namespace ValsaNix.Services.Balance;


/// <summary>
/// A picture's own descriptor: its base and placed sizes, whether it is cropped or rotated,
/// and an optional base box.
/// </summary>
public sealed record BalancePicture(
    double? BaseHeightMm = null,
    double? BaseWidthMm = null,
    double? HeightMm = null,
    double? WidthMm = null,
    bool Cropped = false,
    bool Rotated = false,
    BalanceBase? Balanced = null);
