/*
 * Holds a single name, Type, whose value is 0.
 */
using System;

namespace Melnotor.Automation.JalveRa
{
    public enum PsetShapeCopyPaste
    {
        Type
    }
}
