/*
 * Plain data holders for one FDM toolpath: its original and refined polylines, samples, visual
 * path elements, per-segment feedrate, length, volume and flow-scale arrays, and free-form
 * parameters. PendingStamp pairs a sample with a centre point and the values S, TPred and Kind.
 */
using Rhino.Geometry;
using System.Collections.Generic;
using Toolpaths.Core;

namespace Toolpaths.Fdm.Core
{
    public class FdmToolpathData
    {
        public Polyline OriginalPolyline { get; set; }
        public Polyline RefinedStraightPolyline { get; set; }

        public SampleBuffer SampleBuffer { get; set; }
        public List<PathElement> VizPathElements { get; set; }

        public double[] SegmentFeedrates { get; set; }
        public double[] SegmentLengths { get; set; }
        public double[] SegmentVolumes { get; set; }
        public Dictionary<string, object> Parameters { get; set; }

        public double[] SegmentFlowScales { get; set; }

        public bool DegenerateSuppressedEntireToolpath { get; set; }
        /// <summary>
        /// This is set independently of the flag above, and nothing here keeps the two consistent.
        /// </summary>
        public int DegenerateSuppressedSampleCount { get; set; }
    }

    public class PendingStamp
    {
        public Sample Sample { get; set; }
        public Point3d CenterForHF { get; set; }
        public double S { get; set; }
        public double TPred { get; set; }
        public string Kind { get; set; }
    }
}
