/*
 * Caption names Side, Width, Gap and CapFullSize, valued 0 to 3.
 */
namespace Melnotor.Automation.JalveRa
{
    public enum PsetHCaptoin
    {
        Side,
        Width,
        Gap,
        CapFullSize
    }
}
