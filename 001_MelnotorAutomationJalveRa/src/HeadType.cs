/*
 * Heading kinds with explicit values 0 to 3, None being 0 and the default.
 */
namespace Melnotor.Automation.JalveRa
{
    public enum HeadType
    {
        None = 0,
        Gaeyo = 1,
        Number = 2,
        Bullet = 3
    }
}
