/*
 * Holds a program and its FDM settings, together with either bounds-check results or preview
 * payload fields. The longer constructor chains to the shorter one, which builds the settings from
 * the machine and process data. It then records the bounding box and the six per-axis exceed
 * flags. Those values are get-only, so they are fixed at construction. The payload kind drives the
 * derived flags: any kind other than full simulation counts as a preview.
 */
using Rhino.Geometry;
using System.Collections.Generic;
using Toolpaths.Core;

namespace Toolpaths.Fdm.Core
{
    public class FdmSimulationData
    {
        public Program Program { get; }
        public FdmSettingsData Settings { get; }
        /// <summary>
        /// Neither constructor sets this, so it stays null until a caller assigns it.
        /// </summary>
        public List<Point3d> HeightfieldPoints { get; set; }

        public FdmSimulationData(Program program, FdmSettingsData settings)
        {
            Program = program;
            Settings = settings;
        }

        public FdmSimulationData(Program program, FdmMachineData machine, FdmProcessData process, BoundingBox inlineBounds,
            bool exceedMinX, bool exceedMaxX, bool exceedMinY, bool exceedMaxY, bool exceedMinZ, bool exceedMaxZ)
            : this(program, new FdmSettingsData(machine, process))
        {
            ToolpathsBounds = inlineBounds;
            ExceedMinX = exceedMinX; ExceedMaxX = exceedMaxX;
            ExceedMinY = exceedMinY; ExceedMaxY = exceedMaxY;
            ExceedMinZ = exceedMinZ; ExceedMaxZ = exceedMaxZ;
        }

        /// <summary>
        /// Stays Unset when the two-argument constructor is used, and the exceed flags then stay
        /// false.
        /// </summary>
        public BoundingBox ToolpathsBounds { get; } = BoundingBox.Unset;
        public bool ExceedMinX { get; }
        public bool ExceedMaxX { get; }
        public bool ExceedMinY { get; }
        public bool ExceedMaxY { get; }
        public bool ExceedMinZ { get; }
        public bool ExceedMaxZ { get; }

        public FdmSimulationPayloadKind PayloadKind { get; set; }
        public FdmPreviewPlaybackData LightweightPreviewPlayback { get; set; }
        public FdmPreviewLineSnapshot ImmediatePathPreviewLines { get; set; }
        public bool PreserveExistingMeshDuringImmediatePreview { get; set; }
        public int ProcessorGenerationId { get; set; }
        public int SourceProcessorMode { get; set; }
        public bool SuppressVisualizerProgressOverlay { get; set; }

        public bool IsFullSimulation => PayloadKind == FdmSimulationPayloadKind.FullSimulation;
        public bool IsLightweightSimulationPreview => PayloadKind == FdmSimulationPayloadKind.LightweightSimulationPreview;
        /// <summary>
        /// True for the lightweight kind and for any other non-full kind, so IsPreview can be true
        /// while IsLightweightSimulationPreview is false.
        /// </summary>
        public bool IsPreview => !IsFullSimulation;
    }
}
