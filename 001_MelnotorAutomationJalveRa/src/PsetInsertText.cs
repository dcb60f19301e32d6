/*
 * Holds one name, Text, whose value is 0.
 */
namespace Melnotor.Automation.JalveRa
{
    public enum PsetInsertText
    {
        Text
    }
}
