/*
 * Nine bullet-shape names valued 0 to 8 in declaration order, WidthAdjust first and BulletChar
 * last.
 */
namespace Melnotor.Automation.JalveRa
{
    public enum PsetBulletShape
    {
        WidthAdjust,
        TextOffset,
        TextOffsetType,
        Alignment,
        UseInstWidth,
        AutoIndent,
        HasCharShape,
        HasImage,
        BulletChar
    }
}
