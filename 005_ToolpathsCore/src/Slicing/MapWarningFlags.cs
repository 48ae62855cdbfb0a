/*
 * Bit flags that can be combined with OR; each member is a distinct power of two, and None is
 * zero.
 */
using System;

namespace Toolpaths.Core.Slicing
{
    [Flags]
    public enum MapWarningFlags
    {
        None = 0,
        XYClamped = 1 << 0,
        CollapsedBand = 1 << 1,
        AboveClamp = 1 << 2,
        MonotonicAdjusted = 1 << 3
    }
}
