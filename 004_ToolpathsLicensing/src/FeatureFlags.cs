using System;

namespace Toolpaths.Licensing
{
    /// <summary>
    /// Four-bit feature mask used by the runtime licensing layer.
    ///
    /// Bit assignment:
    ///   bit 0  FDM        (value 1)
    ///   bit 1  CNC        (value 2)
    ///   bit 2  Reserved A (value 4)
    ///   bit 3  Reserved B (value 8)
    /// </summary>
    [Flags]
    public enum FeatureFlags
    {
        /// <summary>
        /// Zero means no module is enabled; the startup summary treats it as unlicensed and reports
        /// features as "none" and expiry as "n/a".
        /// </summary>
        None = 0,

        /// <summary>FDM module (3D printing). Bit 0.</summary>
        Fdm = 1 << 0,

        /// <summary>CNC module. Bit 1.</summary>
        Cnc = 1 << 1,

        /// <summary>Reserved bit 2. No runtime semantic assigned yet.</summary>
        Private = 1 << 2,

        /// <summary>Reserved bit 3. No runtime semantic assigned yet.</summary>
        Extra2 = 1 << 3
    }
}
