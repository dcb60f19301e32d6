namespace ValsaNix.Services;

/// <summary>한 쪽의 아래끝과 다음 단락의 배치: 쪽나누기가 필요한지를 가린다</summary>
public static class UnneededBreakRule
{
    /// <summary>남은 자리를 잴 때 더하는 여유</summary>
    public const double MarginMm = 1.0;

    /// <summary>이 비율 이상 나뉘어 있으면 그 곳은 의도된 자리다</summary>
    public const double DefaultConventionRatio = 0.8;

    /// <summary>첫 표본을 뺀 나머지에서 나뉨이 비율 이상이면 통념으로 본다</summary>
    public static bool IsConvention(IEnumerable<bool> startsByBreak,
        double ratio = DefaultConventionRatio)
    {
        // 첫 쪽에는 쪽나누기가 해당되지 않으므로 그 표본을 빼고 센다.
        var s = startsByBreak.Skip(1).ToList();
        // At least three samples after the first are required, so short documents are never
        // treated as convention.
        return s.Count > 2 && s.Count(x => x) >= ratio * s.Count;
    }

    /// <summary>sb + bottom − top + 1.0 ≤ roomMm 이면 그 값을, 아니면 null을 낸다</summary>
    public static double? Fits(double spaceBeforeMm, double topMm, double bottom, double roomMm)
    {
        var last = spaceBeforeMm + bottom - topMm;
        // An infinite bottom never fits, and a NaN makes the comparison false, so it passes
        // through as NaN.
        return double.IsInfinity(last) || last + MarginMm > roomMm ? null : last;
    }
}
