/*
 * Immutable result that holds closed and open paths twice, as Rhino polylines and as Clipper2
 * PathsD sets; only code in this assembly can build one, through the internal constructor.
 */
using System.Collections.Generic;
using Clipper2Lib;
using Rhino.Geometry;

namespace Toolpaths.Core.Clipper
{
    public readonly struct ClipperSplitPathsResult
    {
        internal ClipperSplitPathsResult(IReadOnlyList<Polyline> closed, IReadOnlyList<Polyline> open, PathsD closedRaw, PathsD openRaw)
        {
            Closed = closed;
            Open = open;
            ClosedPaths = closedRaw;
            OpenPaths = openRaw;
        }

        /// <summary>
        /// In a default instance all four properties are null.
        /// </summary>
        public IReadOnlyList<Polyline> Closed { get; }
        public IReadOnlyList<Polyline> Open { get; }
        public PathsD ClosedPaths { get; }
        public PathsD OpenPaths { get; }
    }
}
