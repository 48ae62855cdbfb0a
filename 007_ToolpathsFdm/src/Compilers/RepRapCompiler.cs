using System;
using System.Globalization;
using System.Text;
using Toolpaths.Core;

namespace Toolpaths.Fdm.Compilers
{
    /// <summary>
    /// Compiles a Program IR into G-code for RepRapFirmware (Duet). Moves and extrusion are written
    /// as for Klipper; dwells and temperature waits follow RepRapFirmware.
    /// </summary>
    public class RepRapCompiler : KlipperCompiler
    {
        public RepRapCompiler(FdmSettingsData settings) : base(settings)
        {
        }

        protected override string Flavor => "RepRapFirmware";

        /// <summary>RepRapFirmware's G4 S takes seconds.</summary>
        protected override string Dwell(double seconds) =>
            $"G4 S{Math.Max(0.0, seconds).ToString("F2", CultureInfo.InvariantCulture)}";

        /// <summary>
        /// Sets with M104/M140; a wait is M116, which waits for the heaters to reach their targets.
        /// </summary>
        protected override void AppendTemperature(StringBuilder sb, double temperature, bool wait, bool bed)
        {
            sb.AppendLine($"{(bed ? "M140" : "M104")} S{temperature.ToString("F1", CultureInfo.InvariantCulture)}");
            if (wait) sb.AppendLine("M116");
        }
    }
}
