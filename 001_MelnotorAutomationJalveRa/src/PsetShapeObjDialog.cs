/*
 * ShapeCaption is 0 and TreatAsChar 1, opposite to PsetShapeObject, where TreatAsChar is 0.
 */
namespace Melnotor.Automation.JalveRa
{
    public enum PsetShapeObjDialog
    {
        ShapeCaption,
        TreatAsChar
    }
}
