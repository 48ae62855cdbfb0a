/*
 * Packages the outcome of building a vase-mode spiral. A success carries the resampled and
 * unresampled spiral curves plus the start and end contour groups; a failure carries error
 * messages. The private constructor is reached only through the static factories, and it swaps
 * null contour or error lists for empty arrays. Failures with no usable message share one cached
 * instance.
 */
using Clipper2Lib;
using Rhino;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Numerics;

namespace Toolpaths.Core.Infill
{
    /// <summary>
    /// Specifies how vase-mode spirals intersect supported surfaces.
    /// </summary>
    public enum FdmVaseIntersectionMethod
    {
        /// <summary>
        /// Each member has an explicit number, so reordering members leaves their values unchanged;
        /// no member has the value 1.
        /// </summary>
        RadialFirstHit = 0,
        MeshMeshTracking = 2,
        MeshMeshLengthSampling = 3,
        MeshMeshConstantRake = 4,
        MeshMeshConstantRakeAngular = 5
    }

    /// <summary>
    /// Result of creating a vase-mode spiral for an FDM supported group.
    /// </summary>
    public sealed class FdmVaseModeGenerationResult
    {
        /// <summary>
        /// Shared failure returned whenever no non-blank message is supplied. All its collections
        /// are empty arrays and its curves are null, so it holds no state that differs between
        /// callers.
        /// </summary>
        private static readonly FdmVaseModeGenerationResult EmptyFailure =
            new FdmVaseModeGenerationResult(
                success: false,
                spiral: null,
                unresampledSpiral: null,
                startContours: Array.Empty<IReadOnlyList<Curve>>(),
                endContours: Array.Empty<IReadOnlyList<Curve>>(),
                errors: Array.Empty<string>());

        private FdmVaseModeGenerationResult(
            bool success,
            Curve spiral,
            Curve unresampledSpiral,
            IReadOnlyList<IReadOnlyList<Curve>> startContours,
            IReadOnlyList<IReadOnlyList<Curve>> endContours,
            IReadOnlyList<string> errors)
        {
            Success = success;
            Spiral = spiral;
            UnresampledSpiral = unresampledSpiral;
            // Null lists become empty arrays, so StartContours, EndContours and Errors are never
            // null, though Spiral and UnresampledSpiral may be.
            StartContours = startContours ?? Array.Empty<IReadOnlyList<Curve>>();
            EndContours = endContours ?? Array.Empty<IReadOnlyList<Curve>>();
            Errors = errors ?? Array.Empty<string>();
        }

        public bool Success { get; }
        public Curve Spiral { get; }
        public Curve UnresampledSpiral { get; }
        public IReadOnlyList<IReadOnlyList<Curve>> StartContours { get; }
        public IReadOnlyList<IReadOnlyList<Curve>> EndContours { get; }
        public IReadOnlyList<string> Errors { get; }

        /// <summary>
        /// A null, empty or whitespace message yields the cached EmptyFailure, whose Errors is
        /// empty. Otherwise Errors holds exactly this one message in a read-only wrapper.
        /// </summary>
        public static FdmVaseModeGenerationResult Failure(string error)
        {
            if (string.IsNullOrWhiteSpace(error))
            {
                return EmptyFailure;
            }

            return new FdmVaseModeGenerationResult(
                success: false,
                spiral: null,
                unresampledSpiral: null,
                startContours: Array.Empty<IReadOnlyList<Curve>>(),
                endContours: Array.Empty<IReadOnlyList<Curve>>(),
                errors: new ReadOnlyCollection<string>(new List<string> { error }));
        }

        public static FdmVaseModeGenerationResult Failure(IEnumerable<string> errors)
        {
            if (errors == null)
            {
                return EmptyFailure;
            }

            // Blank entries are dropped before deciding. For example, {"", " ", "bad seam"} keeps
            // only "bad seam", while {"", null} falls back to EmptyFailure.
            List<string> normalized = errors.Where(e => !string.IsNullOrWhiteSpace(e)).ToList();
            if (normalized.Count == 0)
            {
                return EmptyFailure;
            }

            return new FdmVaseModeGenerationResult(
                success: false,
                spiral: null,
                unresampledSpiral: null,
                startContours: Array.Empty<IReadOnlyList<Curve>>(),
                endContours: Array.Empty<IReadOnlyList<Curve>>(),
                errors: new ReadOnlyCollection<string>(normalized));
        }

        /// <summary>
        /// Arguments are not validated: the curves may be null, and null contour lists become empty
        /// ones in the constructor. Errors is always empty here.
        /// </summary>
        public static FdmVaseModeGenerationResult CreateSuccess(
            Curve spiral,
            Curve unresampledSpiral,
            IReadOnlyList<IReadOnlyList<Curve>> startContours,
            IReadOnlyList<IReadOnlyList<Curve>> endContours)
        {
            return new FdmVaseModeGenerationResult(
                success: true,
                spiral: spiral,
                unresampledSpiral: unresampledSpiral,
                startContours: startContours,
                endContours: endContours,
                errors: Array.Empty<string>());
        }
    }
}
