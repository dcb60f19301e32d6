/*
 * Exposes one public integer constant from a partial class.
 */
using System.Runtime.InteropServices;

namespace ValsaNix.Services;

public sealed partial class OriginalFormComRunner
{
    /// <summary>
    /// As a const, its value is compiled into each caller.
    /// </summary>
    public const int MessageBoxFindStop = 0x22022;

}
