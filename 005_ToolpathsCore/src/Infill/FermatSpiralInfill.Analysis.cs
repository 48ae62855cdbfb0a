/*
 * Bundles one Fermat seam inspection result as an immutable value: a point with its feature index,
 * angle, segment length and text type and source labels.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Rhino.Geometry;

namespace Toolpaths.Core.Infill
{
    internal readonly struct FermatSeamInspection
    {
        /// <summary>
        /// Stores arguments unchecked; get-only properties are set only here.
        /// </summary>
        public FermatSeamInspection(string type, Point3d point, int featureIndex, double angle, double segmentLength, string source)
        {
            Type = type;
            Point = point;
            FeatureIndex = featureIndex;
            Angle = angle;
            SegmentLength = segmentLength;
            Source = source;
        }

        public string Type { get; }
        public Point3d Point { get; }
        public int FeatureIndex { get; }
        public double Angle { get; }
        public double SegmentLength { get; }
        public string Source { get; }
    }
}
