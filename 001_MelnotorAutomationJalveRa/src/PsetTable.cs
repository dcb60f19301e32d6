/*
 * Single member TreatAsChar at 0, a name also used in PsetShapeObject.
 */
namespace Melnotor.Automation.JalveRa
{
    public enum PsetTable
    {
        TreatAsChar
    }
}
