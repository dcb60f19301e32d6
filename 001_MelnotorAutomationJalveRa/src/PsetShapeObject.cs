/*
 * Eight shape-object names valued 0 to 7; Width and Height each follow their RelTo entry.
 */
namespace Melnotor.Automation.JalveRa
{
    public enum PsetShapeObject
    {
        TreatAsChar,
        AffectsLine,
        VertRelTo,
        WidthRelTo,
        Width,
        HeightRelTo,
        Height,
        ShapeCaption
    }
}
