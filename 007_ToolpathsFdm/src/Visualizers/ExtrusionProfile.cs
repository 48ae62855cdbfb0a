/*
 * Builds the closed cross-section of an extruded bead as points in the XY plane, centred on the
 * origin, with X across the width and Y across the height. ExtrusionBuilder places each point
 * along a ring's frame axes. When the bead is constrained and wide enough, the shape is a stadium
 * whose area matches extrusionArea. Otherwise it is a circle of equal area. Both shapes run
 * counter-clockwise.
 */
using Rhino.Geometry;

namespace Toolpaths.Fdm.Visualizers
{
    public static class ExtrusionProfile
    {
        public static List<Point3d> Generate(
            double layerHeight,
            double extrusionArea,
            bool isConstrained = true,
            int segments = 4)
        {
            var points = new List<Point3d>();
            // Returns an empty list when the area or the layer height is zero or less;
            // ExtrusionBuilder skips rings with fewer than 3 points.
            if (extrusionArea <= 0.0)
            {
                return points; // Zero flow means nothing is extruded from nozzle. Return empty.
            }
            if (layerHeight <= 0.0)
            {
                return points;
            }

            int cornerSegments = Math.Max(2, segments);
            // With the default of 4 segments, a circle gets 10 points. The stadium uses
            // cornerSegments instead and ends up with 2n+4 points before duplicates are removed.
            int count = (2 * cornerSegments) + 2;
            double h = layerHeight;

            // Calculate stadium width to reach exact target area ((w-h)*h + pi*(h/2)^2).
            double w = (extrusionArea / h) + (h * 0.21460183660255172);

            // Radius for free-standing beads or unconstrained extrusion.
            double rForArea = Math.Sqrt(extrusionArea / Math.PI);

            // Stadiums that are nearly round become circles. For example, h = 0.4 and A = 0.13
            // give w ≈ 0.4108, so w-h is 0.0108, below 0.02, and the result is a circle of radius
            // about 0.203.
            if (!isConstrained || w <= h || (w - h) < h * 0.05)
            {
                // Unconstrained / Capsule / Rounded Square -> Circle
                points = CreateCircleProfile(rForArea, count);
            }
            else
            {
                // Constrained + Elongated -> Stadium enclosing the target area.
                points = RemoveConsecutiveDuplicates(CreateRawStadiumProfile(w, h, cornerSegments));
            }

            return points;
        }

        private static List<Point3d> CreateCircleProfile(double radius, int count)
        {
            var points = new List<Point3d>(count);
            double step = 2.0 * Math.PI;
            for (int i = 0; i < count; i++)
            {
                double angle = step * i / count;
                points.Add(new Point3d(
                    Math.Cos(angle) * radius,
                    Math.Sin(angle) * radius,
                    0.0));
            }
            return points;
        }

        private static List<Point3d> CreateRawStadiumProfile(double width, double height, int cornerSegments)
        {
            int n = Math.Max(2, cornerSegments);
            var points = new List<Point3d>();
            double R = height / 2.0;
            // offX is the x position of each cap's centre, so the flat top and bottom run from
            // -offX to offX.
            double offX = (width / 2.0) - R;

            points.Add(new Point3d(offX, R, 0.0));
            points.Add(new Point3d(0.0, R, 0.0));

            // Left cap (half-disk, 90°→270°) as a polyline.
            points.Add(new Point3d(-offX, R, 0.0));
            for (int i = 1; i < n; i++)
            {
                // With n = 4, the interior points of the left cap sit at 135°, 180° and 225°.
                double angle = (Math.PI / 2.0) + (Math.PI * i / n);
                points.Add(new Point3d(-offX + (Math.Cos(angle) * R), Math.Sin(angle) * R, 0.0));
            }

            points.Add(new Point3d(-offX, -R, 0.0));
            points.Add(new Point3d(0.0, -R, 0.0));

            points.Add(new Point3d(offX, -R, 0.0));
            for (int i = 1; i < n; i++)
            {
                // The right cap runs upward from -90°. It stops one step short of +90°, so the
                // ring closes back to the first point.
                double angle = (Math.PI * i / n) - (Math.PI / 2.0);
                points.Add(new Point3d(offX + (Math.Cos(angle) * R), Math.Sin(angle) * R, 0.0));
            }
            return points;
        }

        private static List<Point3d> RemoveConsecutiveDuplicates(List<Point3d> pts, double tolSqr = 1e-12)
        {
            var result = new List<Point3d>(pts.Count);
            Point3d? last = null;
            foreach (var p in pts)
            {
                if (last.HasValue && last.Value.DistanceToSquared(p) <= tolSqr)
                {
                    continue;
                }

                result.Add(p);
                last = p;
            }

            // Also check closing pair (first == last after closing loop).
            if (result.Count >= 2 && result[0].DistanceToSquared(result[result.Count - 1]) <= tolSqr)
            {
                result.RemoveAt(result.Count - 1);
            }
            return result;
        }
    }
}
