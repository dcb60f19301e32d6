/*
 * Two names, DetailInfo as 0 and DetailCurPrtPage as 1.
 */
namespace Melnotor.Automation.JalveRa
{
    public enum PsetDocumentInfo_
    {
        DetailInfo,
        DetailCurPrtPage
    }
}
