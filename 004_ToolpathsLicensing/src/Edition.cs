using System;

namespace Toolpaths.Licensing
{
    /// <summary>
    /// Editions control which module the app may use.
    /// </summary>
    [Flags]
    public enum Edition
    {
        /// <summary>No module entitlement was resolved.</summary>
        None = 0,

        /// <summary>CNC module entitlement.</summary>
        Cnc = 1,

        /// <summary>FDM module entitlement.</summary>
        Fdm = 2,

        /// <summary>Both FDM and CNC module entitlements.</summary>
        All = Cnc | Fdm
    }
}
