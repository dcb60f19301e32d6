/*
 * Single member PageDef, set explicitly to 0, though Pset.PageDef is 3.
 */
namespace Melnotor.Automation.JalveRa
{
    public enum PsetPageSetup
    {
        PageDef = 0
    }
}
