/*
 * Builds the Grasshopper dropdown items for infill modes, pairing each label with its
 * FdmInfillMode integer written as a string.
 */
using System.Collections.Generic;
using Grasshopper.Kernel.Special;

namespace Toolpaths.Core.Infill;

/// <summary>
/// Provides the canonical Grasshopper dropdown entries for FDM infill passes.
/// </summary>
public static class FdmInfillModeValues
{
    public static List<GH_ValueListItem> CreateValueListItems()
    {
        // Spiral_Obsolete gets no entry, so it cannot be picked from this list.
        return new List<GH_ValueListItem>
        {
            new("Monotonic", ((int)FdmInfillMode.Monotonic).ToString()),
            new("Monotonic (Connected)", ((int)FdmInfillMode.MonotonicConnected).ToString()),
            new("Gyroid", ((int)FdmInfillMode.Gyroid).ToString()),
            new("Gyroid (Connected)", ((int)FdmInfillMode.GyroidConnected).ToString()),
            new("Spiral", ((int)FdmInfillMode.Spiral).ToString())
        };
    }
}
