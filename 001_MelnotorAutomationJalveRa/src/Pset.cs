/*
 * Five kinds, Table through BulletShape, valued 0 to 4 in declaration order.
 */
namespace Melnotor.Automation.JalveRa
{
    public enum Pset
    {
        Table,
        DrawFillAttr,
        Caption,
        PageDef,
        BulletShape
    }
}
