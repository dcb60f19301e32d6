/*
 * Two names: DialogResult is 0 and SetSelectionIndex is 1.
 */
namespace Melnotor.Automation.JalveRa
{
    public enum PsetGoto
    {
        DialogResult,
        SetSelectionIndex
    }
}
