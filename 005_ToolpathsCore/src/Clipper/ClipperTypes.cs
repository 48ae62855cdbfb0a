using Clipper2Lib;
using Rhino.Geometry;
using System.Collections.Generic;

namespace Toolpaths.Core.Clipper
{
    /// <summary>
    /// Outcome of a Clipper operation represented as closed polyline loops and the raw Clipper paths.
    /// </summary>
    public readonly struct ClipperPolygonResult
    {
        /// <summary>
        /// Loops is the filtered conversion of raw, so the two may differ in count.
        /// </summary>
        internal ClipperPolygonResult(IReadOnlyList<Polyline> loops, PathsD raw)
        {
            Loops = loops;
            RawPaths = raw;
        }

        public IReadOnlyList<Polyline> Loops { get; }
        public PathsD RawPaths { get; }
    }

    /// <summary>
    /// Generic representation of Clipper path outputs that may be open or closed polylines.
    /// </summary>
    public readonly struct ClipperPolylineResult
    {
        /// <summary>
        /// Holds open polylines in the operations shown; RawPaths keeps every path, including any
        /// that failed conversion.
        /// </summary>
        internal ClipperPolylineResult(IReadOnlyList<Polyline> polylines, PathsD raw)
        {
            Polylines = polylines;
            RawPaths = raw;
        }

        public IReadOnlyList<Polyline> Polylines { get; }
        public PathsD RawPaths { get; }
    }

    public enum ClipperScalePolicy
    {
        AdaptiveByTolerance
    }

    /// <summary>
    /// Configurable options used when executing Clipper boolean evaluations (intersection, union, difference, xor).
    /// </summary>
    public readonly struct ClipperBooleanOptions
    {
        /// <summary>
        /// Precision is decimal places; the Union call without a clip ignores it.
        /// </summary>
        public ClipperBooleanOptions(int precision, Clipper2Lib.FillRule fillRule, bool ensureClosedClockwise)
        {
            Precision = precision;
            FillRule = fillRule;
            EnsureClosedClockwise = ensureClosedClockwise;
        }

        /// <summary>
        /// AdaptiveByTolerance takes one decimal place more than the model tolerance has.
        /// </summary>
        public ClipperBooleanOptions(ClipperScalePolicy scalePolicy, Clipper2Lib.FillRule fillRule)
            : this((int)Math.Ceiling(-Math.Log10(Rhino.RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001)) + 1, fillRule, true) { }

        public ClipperBooleanOptions(int topologyScale) : this(topologyScale, Clipper2Lib.FillRule.NonZero, true) { }

        public int Precision { get; }
        public Clipper2Lib.FillRule FillRule { get; }
        public bool EnsureClosedClockwise { get; }

        /// <summary>
        /// NonZero fill treats any area wound at least once as inside, so overlapping
        /// same-direction loops read as solid.
        /// </summary>
        public static readonly ClipperBooleanOptions Default = new ClipperBooleanOptions(4, Clipper2Lib.FillRule.NonZero, true);
    }

    /// <summary>
    /// Options applied when generating Minkowski sum or difference paths.
    /// </summary>
    public readonly struct ClipperMinkowskiOptions
    {
        public ClipperMinkowskiOptions(int precision, bool patternIsClosed)
        {
            Precision = precision;
            PatternIsClosed = patternIsClosed;
        }

        /// <summary>
        /// Decimal places passed to Clipper's Minkowski operations.
        /// </summary>
        public int Precision { get; }
        public bool PatternIsClosed { get; }

        /// <summary>
        /// The default treats the pattern as closed, so the pattern wraps back to its first point.
        /// </summary>
        public static readonly ClipperMinkowskiOptions Default = new ClipperMinkowskiOptions(4, true);
    }

    /// <summary>
    /// Options applied when offsetting curves with Clipper.
    /// </summary>
    public readonly struct ClipperOffsetOptions
    {
        public ClipperOffsetOptions(
            int precision,
            JoinType joinType,
            EndType endType,
            double miterLimit,
            double arcTolerance,
            bool ensureClosedClockwise)
        {
            Precision = precision;
            JoinType = joinType;
            EndType = endType;
            MiterLimit = miterLimit;
            ArcTolerance = arcTolerance;
            EnsureClosedClockwise = ensureClosedClockwise;
        }

        /// <summary>
        /// Decimal places for the integer scaling in Offset; each extra digit multiplies the scale,
        /// and so coordinate magnitudes, by 10.
        /// </summary>
        public int Precision { get; }
        public JoinType JoinType { get; }
        public EndType EndType { get; }
        public double MiterLimit { get; }
        public double ArcTolerance { get; }
        public bool EnsureClosedClockwise { get; }

        /// <summary>
        /// EndType only applies to open curves; Joined closes the outline around each open path
        /// instead of capping its ends.
        /// </summary>
        public static readonly ClipperOffsetOptions Default = new ClipperOffsetOptions(
            precision: 4,
            joinType: JoinType.Miter,
            endType: EndType.Joined,
            miterLimit: 2.0,
            arcTolerance: 0.25,
            ensureClosedClockwise: true);
    }

    /// <summary>
    /// Result of offsetting curves with Clipper, including outer and hole polylines plus raw Clipper paths.
    /// </summary>
    public readonly struct ClipperOffsetResult
    {
        /// <summary>
        /// Outers are positive-area loops and Holes the rest; RawPaths keeps the unclassified
        /// merged paths, including any that did not convert.
        /// </summary>
        internal ClipperOffsetResult(IReadOnlyList<Polyline> outers, IReadOnlyList<Polyline> holes, PathsD raw)
        {
            Outers = outers;
            Holes = holes;
            RawPaths = raw;
        }

        public IReadOnlyList<Polyline> Outers { get; }
        public IReadOnlyList<Polyline> Holes { get; }
        public PathsD RawPaths { get; }
    }
}
