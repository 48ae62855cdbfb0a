/*
 * Holds machine settings that are fixed once built. The constructor replaces a non-positive rapid
 * speed with ToolpathDefaults.CncRapidSpeed, missing bounds with BoundingBox.Empty and a null
 * library with an empty one. It copies both G-code sequences into new lists so later changes to
 * the caller's collections are not seen.
 */
using Rhino.Geometry;
using System.Collections.Generic;

namespace Toolpaths.Core
{
    public sealed class CncMachineData : SettingsData
    {
        public double RapidSpeed { get; }
        public BoundingBox MachineBounds { get; }
        public ToolLibrary ToolLibrary { get; }
        public IReadOnlyList<string> StartGcode { get; }
        public IReadOnlyList<string> EndGcode { get; }
        public CncMachineData(
            double rapidSpeed = ToolpathDefaults.CncRapidSpeed,
            BoundingBox? machineBounds = null,
            ToolLibrary toolLibrary = null,
            IEnumerable<string> startGcode = null,
            IEnumerable<string> endGcode = null)
        {
            RapidSpeed = rapidSpeed > 0 ? rapidSpeed : ToolpathDefaults.CncRapidSpeed;
            MachineBounds = machineBounds ?? BoundingBox.Empty;
            ToolLibrary = toolLibrary ?? new ToolLibrary(new List<ToolData>(), null);
            StartGcode = startGcode != null ? new List<string>(startGcode) : new List<string>();
            EndGcode = endGcode != null ? new List<string>(endGcode) : new List<string>();
        }
    }
}
