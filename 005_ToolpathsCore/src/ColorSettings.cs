/*
 * Holds editable display colours for FDM and CNC previews, with starting values set by the
 * property initializers.
 */
using System.Drawing;

namespace Toolpaths.Core
{
    public class ColorSettings
    {
        // FDM
        public Color FdmExtrusionMaterial { get; set; } = Color.Empty;
        /// <summary>
        /// Color.Empty is a distinct value (IsEmpty is true), not a named colour such as black or
        /// transparent.
        /// </summary>
        public Color FdmExtruder0Override { get; set; } = Color.Empty;
        public Color FdmExtruder1Override { get; set; } = Color.Empty;
        public Color FdmExtruder2Override { get; set; } = Color.Empty;
        public Color FdmExtruder3Override { get; set; } = Color.Empty;
        /// <summary>
        /// The rapid, dry-run and tool-position colours keep FDM travel moves apart from extrusion
        /// in the preview.
        /// </summary>
        public Color FdmRapidPath { get; set; } = Color.LightGray;
        public Color FdmDryRunPath { get; set; } = Color.CornflowerBlue;
        public Color FdmToolPosition { get; set; } = Color.OrangeRed;
        public Color FdmBuildPlate { get; set; } = Color.White;
        public Color FdmBuildPlateExceeded { get; set; } = Color.Red;
        /// <summary>
        /// Alpha 80 of 255 makes the red plane mostly see-through.
        /// </summary>
        public Color FdmBuildVolumePlane { get; set; } = Color.FromArgb(80, Color.Red); // Semi-transparent

        // CNC
        public Color CncStockMaterial { get; set; } = Color.FromArgb(245, 222, 179); // Default Wheat
        public Color CncToolFlute { get; set; } = Color.Yellow;
        public Color CncToolShaft { get; set; } = Color.DarkGray;
        public Color CncToolHolder { get; set; } = Color.CornflowerBlue;
        public Color CncRapidPath { get; set; } = Color.Gray;
        /// <summary>
        /// Rapid, cutting, entry, exit and plunge each get their own colour, matching the move
        /// kinds that CncProgramBuilder emits.
        /// </summary>
        public Color CncCuttingPath { get; set; } = Color.Blue;
        public Color CncEntryPath { get; set; } = Color.LightGreen;
        public Color CncExitPath { get; set; } = Color.DarkGreen;
        public Color CncPlungePath { get; set; } = Color.Orange;
    }
}
