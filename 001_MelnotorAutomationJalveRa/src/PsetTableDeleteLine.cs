/*
 * Holds one name, Type, valued 0, as PsetShapeCopyPaste does.
 */
using System;

namespace Melnotor.Automation.JalveRa
{
    public enum PsetTableDeleteLine
    {
        Type
    }
}
