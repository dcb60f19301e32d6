namespace ValsaNix.Services;

/// <summary>Character classes the outline grader reads text by.</summary>
internal static class OutlineText
{
    /// <summary>Hangul (syllables, jamo), CJK ideographs (with extension A and the compatibility
    /// block), kana and fullwidth forms.</summary>
    internal static bool IsCjk(char c) => c is >= '\uAC00' and <= '\uD7A3' or >= '\u1100' and <= '\u11FF'
        or >= '\u3130' and <= '\u318F' or >= '\u4E00' and <= '\u9FFF' or >= '\u3400' and <= '\u4DBF'
        or >= '\uF900' and <= '\uFAFF' or >= '\u3040' and <= '\u30FF' or >= '\uFF00' and <= '\uFFEF';
}
