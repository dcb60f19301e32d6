/*
 * File-open names valued 0 to 3, OpenFlag first and Attributes last.
 */
namespace Melnotor.Automation.JalveRa
{
    public enum PsetFileOpen
    {
        OpenFlag,
        FileName,
        OpenReadOnly,
        Attributes
    }
}
