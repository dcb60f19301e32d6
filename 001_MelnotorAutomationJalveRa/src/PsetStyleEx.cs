/*
 * Two names, Apply as 0 and Type as 1.
 */
using System;

namespace Melnotor.Automation.JalveRa
{
    public enum PsetStyleEx
    {
        Apply,
        Type
    }
}
