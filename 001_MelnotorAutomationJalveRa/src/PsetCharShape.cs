/*
 * Character-shape names where FaceName, FontType, Spacing and Ratio each list Hangul, Latin,
 * Hanja, Japanese, Symbol, User and Other in that order; Height, Bold and UnderlineType sit
 * between FontType and Spacing, and TextColor is last at 31.
 */
namespace Melnotor.Automation.JalveRa
{
    public enum PsetCharShape
    {
        FaceNameHangul,
        FaceNameLatin,
        FaceNameHanja,
        FaceNameJapanese,
        FaceNameSymbol,
        FaceNameUser,
        FaceNameOther,
        FontTypeHangul,
        FontTypeLatin,
        FontTypeHanja,
        FontTypeJapanese,
        FontTypeSymbol,
        FontTypeUser,
        FontTypeOther,
        Height,
        Bold,
        UnderlineType,
        SpacingHangul,
        SpacingLatin,
        SpacingHanja,
        SpacingJapanese,
        SpacingSymbol,
        SpacingUser,
        SpacingOther,
        RatioHangul,
        RatioLatin,
        RatioHanja,
        RatioJapanese,
        RatioSymbol,
        RatioUser,
        RatioOther,
        TextColor
    }
}
