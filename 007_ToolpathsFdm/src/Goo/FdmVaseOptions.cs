/*
 * Settings for the vase/spiral algorithm: sampling, pitch, axis, start point, base and top
 * thickness lists, and options for fading the start and smoothing the end. Duplicate gives a
 * separate instance, copying the lists and duplicating the axis value, so a wrapper can be copied
 * without the copies sharing mutable state.
 */
using System.Collections.Generic;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using Toolpaths.Core.Slicing;

namespace Toolpaths.Fdm.Goo
{
    /// <summary>
    /// Runtime options consumed by the FDM vase/spiral algorithm.
    /// </summary>
    public sealed class FdmVaseOptions
    {
        public FdmVaseSamplingMode SamplingMode { get; set; } = FdmVaseSamplingMode.LengthGlobal;
        public double SamplingDistance { get; set; } = 1.0;
        public int Divisions { get; set; } = 24;
        public FdmVasePitchMode PitchMode { get; set; } = FdmVasePitchMode.ConstantPerLayer;
        public int StaggerCycle { get; set; } = 1;
        /// <summary>
        /// Held as a general Grasshopper value, so its geometric type is not fixed here.
        /// </summary>
        public IGH_Goo Axis { get; set; }
        public bool InferAxis { get; set; } = false;
        public Point3d? StartPoint { get; set; }
        /// <summary>
        /// Both thickness lists start empty rather than null, although a caller can set them to
        /// null; Duplicate turns a null list into an empty one.
        /// </summary>
        public List<double> BaseThicknesses { get; set; } = new List<double>();
        public List<double> TopThicknesses { get; set; } = new List<double>();
        public double? FadeStartHeight { get; set; }
        public double MinimumExtrusionHeight { get; set; } = 0.0;
        public double TrimBelowHeight { get; set; } = 0.0;
        public bool FadeStart { get; set; } = true;
        public bool SmoothEnd { get; set; } = false;

        /// <summary>
        /// Lists are copied into new instances and Axis uses its own Duplicate; StartPoint and
        /// FadeStartHeight are nullable value types, so they are copied by value.
        /// </summary>
        public FdmVaseOptions Duplicate()
        {
            return new FdmVaseOptions
            {
                SamplingMode = SamplingMode,
                SamplingDistance = SamplingDistance,
                Divisions = Divisions,
                PitchMode = PitchMode,
                StaggerCycle = StaggerCycle,
                Axis = Axis?.Duplicate(),
                InferAxis = InferAxis,
                StartPoint = StartPoint,
                BaseThicknesses = new List<double>(BaseThicknesses ?? new List<double>()),
                TopThicknesses = new List<double>(TopThicknesses ?? new List<double>()),
                FadeStartHeight = FadeStartHeight,
                MinimumExtrusionHeight = MinimumExtrusionHeight,
                TrimBelowHeight = TrimBelowHeight,
                FadeStart = FadeStart,
                SmoothEnd = SmoothEnd
            };
        }
    }
}
