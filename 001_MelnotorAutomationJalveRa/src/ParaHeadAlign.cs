/*
 * Left is set explicitly to 0, so Center is 1 and Right 2.
 */
namespace Melnotor.Automation.JalveRa
{
    public enum ParaHeadAlign
    {
        Left = 0,
        Center,
        Right
    }
}
