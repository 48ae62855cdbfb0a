using System;
using Rhino.Geometry;

namespace Toolpaths.Fdm.Core
{
    /// <summary>
    /// Shared rules for ProfileRect FDM transport and pitch reconstruction.
    /// </summary>
    public static class ExtrusionPitchPolicy
    {
        /// <summary>|Z| above this counts as “vertical” for pitching.</summary>
        public const double VerticalityTolerance = 0.996;

        /// <summary>
        /// Profile frame for ProfileRect: <c>Z</c> along toolpath, <c>X</c> lateral, <c>Y</c> sweep.
        /// </summary>
        public static void CanonicalFrame(
            Vector3d T,
            bool hasPrev,
            Vector3d prevX,
            Vector3d prevY,
            out Vector3d X,
            out Vector3d Y)
        {
            var up = Vector3d.ZAxis;
            double cz = T.Z;
            // Any direction that is not near-vertical takes Y as the world-up part perpendicular
            // to T, so the profile's sweep axis leans up.
            if (1.0 - cz * cz > 1e-12)
            {
                Y = up - cz * T;
                if (!Y.Unitize())
                    Y = Vector3d.CrossProduct(T, up);

                Y.Unitize();
                X = Vector3d.CrossProduct(Y, T);
            }
            else if (hasPrev)
            {
                // For a vertical T, the previous frame's X is carried forward after projection so
                // the profile does not spin between consecutive vertical segments.
                X = prevX - (prevX * T) * T;
                if (!X.Unitize())
                    X = Vector3d.XAxis;
                Y = Vector3d.CrossProduct(T, X);
            }
            else
            {
                // With no previous frame, world X projected off T is used, and world Y is the
                // fallback when that projection collapses.
                X = Vector3d.XAxis - (Vector3d.XAxis * T) * T;
                if (!X.Unitize())
                    X = Vector3d.YAxis;
                Y = Vector3d.CrossProduct(T, X);
            }

            // The result is an orthonormal X, Y, T frame whenever T is unit length.
            if (!X.Unitize())
                X = Vector3d.CrossProduct(Y, T);
        }

        /// <summary>
        /// ProfileRect sideways offset, from effective profile height and toolpath direction.
        /// </summary>
        public static double PitchOffsetMagnitude(Vector3d toolpathDir, double profHeightEff)
        {
            if (profHeightEff <= 0.0)
                return 0.0;
            // Horizontal length of the direction; for a unit direction this is the cosine of the
            // pitch, e.g. 45 degrees gives 0.707.
            double horz = Math.Sqrt(toolpathDir.X * toolpathDir.X + toolpathDir.Y * toolpathDir.Y);
            // The sign is negative on purpose; with height 0.4 and a horizontal path the result is
            // -0.2.
            return -0.5 * profHeightEff * horz;
        }

        /// <summary>
        /// Half the effective profile height, scaled by <c>1 - dirXyFrac</c> (the horizontal share of the
        /// toolpath direction); returns 0 when the result is not positive.
        /// </summary>
        public static double TopCenterOffsetMagnitude(Vector3d toolpathDir, double profHeightEff)
        {
            if (profHeightEff <= 0.0)
                return 0.0;
            double dirXyFrac = Math.Sqrt(toolpathDir.X * toolpathDir.X + toolpathDir.Y * toolpathDir.Y);
            // Horizontal paths give 0 and vertical paths give half the height, e.g. 0.4 gives 0.2.
            double chainHalfZ = 0.5 * profHeightEff * (1.0 - dirXyFrac);
            if (!(chainHalfZ > 0.0))
                return 0.0;
            return chainHalfZ;
        }

        /// <summary>
        /// Effective centerline height for pitching: the given height, or the diameter of a circle of the given
        /// area when the height is degenerate, the direction is mostly vertical, or the implied width is not positive.
        /// </summary>
        public static double EffectiveProfileHeightForPitch(
            double area,
            double h_in,
            Vector3d toolpathDir)
        {
            if (area <= 0.0)
                return 0.0;
            if (h_in <= 1e-6)
                return 2.0 * Math.Sqrt(area / Math.PI);

            bool mostlyVertical = Math.Abs(toolpathDir.Z) > VerticalityTolerance;
            double rEff = 0.5 * h_in;
            // This treats the profile as a rectangle of width w with rounded ends of diameter h.
            // With area 0.5 and h 0.2, w is (0.5-0.0314)/0.2, about 2.34.
            double wImplied = (area - Math.PI * rEff * rEff) / h_in;
            // Near-vertical paths or an area too small for the given height fall back to the
            // diameter of a circle with equal area.
            if (mostlyVertical || wImplied <= 0.0)
                return 2.0 * Math.Sqrt(area / Math.PI);
            return h_in;
        }

        /// <summary>
        /// Maps a vertical distance <c>hVertical</c> onto the profile Y axis by dividing by <c>|yAxis.Z|</c>.
        /// </summary>
        public static double DeprojectHeightToProfileAxis(double hVertical, Vector3d yAxis)
        {
            double cosUpVsY = Math.Abs(yAxis.Z);
            // The cosine is floored at 1e-6 so a horizontal Y axis still yields a finite, though
            // very large, value.
            return hVertical / Math.Max(1e-6, cosUpVsY);
        }

        /// <summary>
        /// Bead cross-section area of a stadium of total width <c>width</c> and height <c>height</c>:
        /// (w-h)*h + pi*(h/2)^2, the profile ExtrusionProfile builds.
        /// </summary>
        public static double WidthToArea(double width, double height)
        {
            return (width - height) * height + Math.PI * 0.25 * height * height;
        }
    }
}
