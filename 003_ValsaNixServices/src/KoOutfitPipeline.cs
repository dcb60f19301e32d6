namespace ValsaNix.Services;

/// <summary>Thresholds shared by the ink samplers of the print read-back.</summary>
internal static class KoOutfitPipeline
{
    /// <summary>A sampled pixel is ink when its channel average is below this: the same light
    /// limit NonWhiteBox takes by default.</summary>
    internal const int SampleLightBelow = 235;
}
