using System;
using System.Numerics;
using Rhino.Geometry;

namespace Toolpaths.Core
{
    /// <summary>
    /// Compact sbyte-based normal for memory-efficient mesh vertex storage.
    /// Stores normals as 3 sbytes (-127 to +127) instead of full Vector3f (12 bytes).
    /// </summary>
    public readonly struct Normal3B
    {
        /// <summary>
        /// Each component is stored as round(unit component × 127), giving a step of about 0.008
        /// per axis.
        /// </summary>
        private readonly sbyte x,
            y,
            z;
        private const float SBYTE_TO_FLOAT = 1f / 127f;

        public Normal3B(Vector3 v)
        {
            // Normalize input before quantization to preserve full 8-bit precision
            v = Vector3.Normalize(v);
            // Range 127 gives us ±127 unit precision which is sufficient for surface normals
            x = (sbyte)Math.Round(v.X * 127f);
            y = (sbyte)Math.Round(v.Y * 127f);
            z = (sbyte)Math.Round(v.Z * 127f);
        }

        public Normal3B(Vector3d v)
        {
            // Normalize input before quantization to preserve full 8-bit precision
            v.Unitize();
            // Range 127 gives us ±127 unit precision which is sufficient for surface normals
            x = (sbyte)Math.Round(v.X * 127.0);
            y = (sbyte)Math.Round(v.Y * 127.0);
            z = (sbyte)Math.Round(v.Z * 127.0);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public Vector3 ToVector3()
        {
            // Dequantize using same range as quantization (±127)
            // Normalize on decode to ensure unit-length vector despite quantization errors
            var v = new Vector3(x * SBYTE_TO_FLOAT, y * SBYTE_TO_FLOAT, z * SBYTE_TO_FLOAT);
            return Vector3.Normalize(v);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public Vector3d ToVector3d()
        {
            // Dequantize using same range as quantization (±127)
            // Normalize on decode to ensure unit-length vector despite quantization errors
            var v = new Vector3d(x * SBYTE_TO_FLOAT, y * SBYTE_TO_FLOAT, z * SBYTE_TO_FLOAT);
            v.Unitize();
            return v;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public Vector3f ToVector3f()
        {
            // Dequantize using same range as quantization (±127)
            // Normalize on decode to ensure unit-length vector despite quantization errors
            var v = new Vector3f(x * SBYTE_TO_FLOAT, y * SBYTE_TO_FLOAT, z * SBYTE_TO_FLOAT);
            v.Unitize();
            return v;
        }
    }

    /// <summary>
    /// Sample data stored in arrayed form during toolpath processing.
    /// </summary>
    public struct SampleBuffer
    {
        /// <summary>
        /// All arrays are indexed by sample. Count follows Positions, and Get expects every array
        /// except IsSuppresseds to be at least that long.
        /// </summary>
        public Point3d[] Positions { get; set; }
        public Vector3d[] Tangents { get; set; }
        public double[] LayerHeights { get; set; }
        public double[] ExtrusionAreas { get; set; }
        public double[] SmoothedWidths { get; set; }
        public bool[] IsCirculars { get; set; }
        public bool[] IsForcedCirculars { get; set; }
        public bool[] Unconstraineds { get; set; }
        public bool[] IsSuppresseds { get; set; }

        public int Count => Positions?.Length ?? 0;

        /// <summary>
        /// SmoothedWidths is not copied into the Sample. A missing or short IsSuppresseds array
        /// reads as false.
        /// </summary>
        public Sample Get(int i) => new Sample
        {
            Position = Positions[i],
            Tangent = Tangents[i],
            LayerHeight = LayerHeights[i],
            ExtrusionArea = ExtrusionAreas[i],
            IsCircular = IsCirculars[i],
            IsForcedCircular = IsForcedCirculars[i],
            Unconstrained = Unconstraineds[i],
            IsSuppressed = IsSuppresseds != null && i < IsSuppresseds.Length && IsSuppresseds[i]
        };
    }
}
