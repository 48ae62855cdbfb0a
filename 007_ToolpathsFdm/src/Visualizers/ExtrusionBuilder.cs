using Rhino.Geometry;
using Toolpaths.Core;

namespace Toolpaths.Fdm.Visualizers
{
    /// <summary>
    /// Builds shaded bead meshes along a waypoint path, adding extra rings at each corner.
    /// </summary>
    public static class ExtrusionBuilder
    {
        /// <summary>
        /// A corner setback never exceeds 45% of the shorter adjoining segment. That keeps the QE
        /// of one corner ahead of the QS of the next, since 0.45 + 0.45 &lt; 1.
        /// </summary>
        private const double MAX_SETBACK_FRACTION = 0.45;

        // Weights of the outgoing tangent for the two u-curve bridge stations:
        // u1 = (1-U1_BLEND)*Tprev + U1_BLEND*Tnext   u2 = (1-U2_BLEND)*Tprev + U2_BLEND*Tnext
        private const double U1_BLEND = 0.44333333333333336;
        private const double U2_BLEND = 0.5533333333333333;

        /// <summary>
        /// Advanced sweep settings for mesh generation.
        /// </summary>
        public struct AdvancedSweepSettings
        {
            public bool Closed;
            public bool MakeQuads;
            public double WideDepth;       // Offset scale toward the corner for obtuse corners.
            public double ShallowDepth;
            public double ShallowSpan;     // Bridge half-span as a fraction of the QS–QE distance.
            public double CornerSetback;   // Inset from waypoints as a fraction of the profile width.

            public static AdvancedSweepSettings Default
            {
                get
                {
                    return new AdvancedSweepSettings
                    {
                        Closed = false,
                        MakeQuads = true,
                        WideDepth = 0.3,
                        ShallowDepth = 0.65,
                        ShallowSpan = 0.506,
                        CornerSetback = 0.6
                    };
                }
            }
        }

        /// <summary>
        /// Builds an advanced swept mesh that handles sharp corners and non-overlapping capsule
        /// profiles. Each interior waypoint is materialised as a pre-arrival ring set back along
        /// the incoming segment and a post-deposit ring set forward along the outgoing segment,
        /// with bridge rings between them — one wide station for obtuse vertices, two u-curve
        /// stations for acute or collinear-reversal vertices.
        /// </summary>
        /// <param name="path">The sequence of waypoints (centerline).</param>
        /// <param name="layerHeights">The physical deposit height at each waypoint.</param>
        /// <param name="extrusionArea">The cross-sectional area [mm²] of the bead.</param>
        /// <param name="settings">Configuration for corner handling.</param>
        /// <returns>A generated Mesh.</returns>
        public static Mesh AdvancedSweep(
            IReadOnlyList<Point3d> path,
            double[] layerHeights,
            double extrusionArea,
            AdvancedSweepSettings settings)
        {
            GlobalDebugger.Log("--- ExtrusionBuilder.AdvancedSweep (v5) ---");

            // Returns an empty mesh unless there is exactly one layer height per waypoint and at
            // least two waypoints.
            if (path == null || path.Count < 2 || layerHeights == null || layerHeights.Length != path.Count)
            {
                return new Mesh();
            }

            // 1. Prepare a mutable Polyline
            Polyline localPath = new Polyline(path);

            // 2. Handle closed loops. If closed, we must NOT duplicate the start point at the end.
            bool wrap = false;
            if (settings.Closed)
            {
                // When a closed path repeats its start point at the end, the duplicate is dropped.
                // After that, layerHeights has one more entry than localPath, and the indexing
                // below still uses the original positions.
                if (localPath[0].DistanceToSquared(localPath.Last()) < 1e-18)
                {
                    localPath.RemoveAt(localPath.Count - 1);
                    wrap = true;
                }
            }

            int originalCount = localPath.Count;
            if (originalCount < 2)
            {
                return new Mesh();
            }

            int numSegments = wrap ? originalCount : originalCount - 1;
            Vector3d[] segmentTangents = new Vector3d[numSegments];
            double[] segmentLengths = new double[numSegments];

            // 3. Pre-calculate segment directions and lengths based on the polyline
            for (int i = 0; i < numSegments; i++)
            {
                Vector3d tangent = localPath[(i + 1) % originalCount] - localPath[i];
                double len = tangent.Length;

                // A zero-length segment has no direction, so the whole sweep is abandoned and an
                // empty mesh is returned.
                if (len < 1e-9)
                {
                    return new Mesh();
                }

                tangent /= len;

                segmentTangents[i] = tangent;
                segmentLengths[i] = len;
            }

            // 4. Parallel transport frames along the curve.
            Vector3d[] frameX = new Vector3d[numSegments];
            Vector3d[] frameY = new Vector3d[numSegments];

            for (int i = 0; i < numSegments; i++)
            {
                Vector3d tangent = segmentTangents[i];
                bool hasPrev = i > 0;
                Vector3d prevX = hasPrev ? frameX[i - 1] : Vector3d.Unset;
                Vector3d prevY = hasPrev ? frameY[i - 1] : Vector3d.Unset;

                // Each frame is seeded from the previous segment's frame. This only matters for
                // vertical tangents, where world Z gives no orientation.
                CanonicalFrame(tangent, hasPrev, prevX, prevY, out frameX[i], out frameY[i]);
            }

            Mesh mesh = new Mesh();
            int prevStart = -1;
            System.Collections.Generic.List<Point3d> prevRingPts = null;

            // 5. Shared ring-writer: sample a profile at (origin, tangent, xaxis, yaxis),
            // stitch the previous ring via a rotation-search shift that minimises total
            // diagonal twist, and emit quads. Used for pre-arrival, bridge-corner, and post-
            // deposit rings.
            System.Action<Point3d, Vector3d, Vector3d, Vector3d, double> createProfileRing =
                (Point3d origin, Vector3d tangent, Vector3d xaxis, Vector3d yaxis, double lh) =>
            {
                var profile3d = ExtrusionProfile.Generate(lh, extrusionArea, isConstrained: true);
                int profileCount = profile3d.Count;
                // Profiles with fewer than three points are skipped. The next ring then stitches
                // to the last ring that was written.
                if (profileCount < 3)
                {
                    GlobalDebugger.Log($"WARN: Ring at {origin} skipped, profile has < 3 points for LH={lh:F4}");
                    return;
                }

                // The pitch offset depends on the height of this ring's own profile, so it is
                // computed per ring rather than from a single global maximum.
                BoundingBox profBB = new BoundingBox(profile3d);
                double profHeight = profBB.Max.Y - profBB.Min.Y;
                Vector3d offset = PitchOffset(tangent, yaxis, profHeight);

                int vertexStart = mesh.Vertices.Count;
                var ringPts = new System.Collections.Generic.List<Point3d>(profileCount);
                for (int j = 0; j < profileCount; j++)
                {
                    Point3d p = origin + offset + (profile3d[j].X * xaxis) + (profile3d[j].Y * yaxis);
                    mesh.Vertices.Add(p);
                    ringPts.Add(p);
                }

                // Rings are stitched only when the point counts match. A circle and a stadium of
                // different sizes leave a gap in the mesh.
                if (prevStart >= 0 && prevRingPts != null && prevRingPts.Count == profileCount)
                {
                    // Rotation-search: pick the prev↔current pairing that minimises the sum
                    // of pair-wise squared distances, avoiding diagonal twist on curves.
                    int shift = BestShift(prevRingPts, ringPts);

                    for (int j = 0; j < profileCount; j++)
                    {
                        // The modulo wraps the last profile edge back to vertex 0, closing the
                        // tube around the profile.
                        int nextJ = (j + 1) % profileCount;
                        int vA = prevStart + j;
                        int vB = prevStart + nextJ;
                        int vC = vertexStart + ((j + shift) % profileCount);
                        int vD = vertexStart + ((nextJ + shift) % profileCount);

                        if (settings.MakeQuads)
                        {
                            mesh.Faces.AddFace(vA, vB, vD, vC);
                        }
                        else
                        {
                            mesh.Faces.AddFace(vA, vB, vD);
                            mesh.Faces.AddFace(vA, vD, vC);
                        }
                    }
                }

                prevStart = vertexStart;
                prevRingPts = ringPts;
                return;
            };

            // 6. MATERIALISE — the first and last waypoints get a single ring each (a wrapped loop
            // starts and ends with one ring at the middle of its first segment). Every interior
            // waypoint W gets a pre-arrival ring QS set back along the incoming segment, one or
            // two bridge rings around the corner, and a post-deposit ring QE set forward along
            // the outgoing segment, with layer heights interpolated along the segments.

            // First waypoint — single ring.
            createProfileRing(
                wrap ? localPath[0] + 0.5 * segmentLengths[0] * segmentTangents[0] : localPath[0],
                segmentTangents[0],
                frameX[0],
                frameY[0],
                wrap ? Interpolate(layerHeights[0], layerHeights[1], 0.5) : layerHeights[0]);

            // Runs once for each interior waypoint, or for every waypoint of a wrapped loop. The
            // corner at W = localPath[y + 1] joins segment y and segment y + 1 (both cyclic).
            for (int y = 0; y < (wrap ? numSegments : numSegments - 1); y++)
            {
                int segPrev = y;
                int segNext = (y + 1) % numSegments;

                Point3d W = localPath[(y + 1) % originalCount];
                Vector3d Tprev = segmentTangents[segPrev];
                Vector3d Tnext = segmentTangents[segNext];

                // Get the actual max width of the NEXT segment's profile.
                var nextProfile3d = ExtrusionProfile.Generate(layerHeights[y + 1], extrusionArea, isConstrained: true);
                // An empty profile means zero area or height. The corner rings are skipped, and
                // the next emitted ring stitches across the waypoint directly.
                if (nextProfile3d.Count == 0)
                {
                    continue;
                }

                double nextProfileWidth = nextProfile3d.Max(p => p.X) - nextProfile3d.Min(p => p.X);

                // The set-back distance scales with the width of the next segment's profile.
                double desiredCopyOffset = settings.CornerSetback * nextProfileWidth;

                // Ensure the mesh doesn't cut into the beginning or end of a very short segment.
                double maxAllowed = MAX_SETBACK_FRACTION * Math.Min(segmentLengths[segPrev], segmentLengths[segNext]);
                // For example, a profile width of 0.5 with CornerSetback 0.6 wants 0.3. A shorter
                // segment of length 0.4 caps this at 0.18.
                double copyOffset = Math.Min(desiredCopyOffset, maxAllowed);

                // QS — pre-arrival copy, cut off exactly `copyOffset` before W.
                Point3d QS = W - copyOffset * Tprev;
                // QE — post-deposit copy, exactly `copyOffset` after W.
                Point3d QE = W + copyOffset * Tnext;
                // Layer height at QS, linearly interpolated at its fractional position along the
                // incoming segment.
                double QS_lh = Interpolate(layerHeights[y], layerHeights[y + 1], (segmentLengths[segPrev] - copyOffset) / segmentLengths[segPrev]);
                double QE_lh = Interpolate(layerHeights[y + 1], layerHeights[y + 2 > numSegments ? y + 2 - numSegments : y + 2], copyOffset / segmentLengths[segNext]);
                createProfileRing(QS, Tprev, frameX[segPrev], frameY[segPrev], QS_lh);

                // Corner type detection via atan2 of the cross magnitude and the clamped dot.
                Vector3d cross = Vector3d.CrossProduct(Tprev, Tnext);
                double dotVal = Math.Max(-1.0, Math.Min(1.0, Tprev * Tnext));
                // Angle between the two tangents, from 0 (straight on) to π (full reversal). Using
                // atan2 stays accurate near both ends, where acos would not.
                double cornerAngleRad = Math.Atan2(cross.Length, dotVal);
                // A turn of up to 90° gets one bridge ring. Sharper turns get two.
                bool isWideObtuse = cornerAngleRad <= Math.PI / 2.0;

                // Bridge rings are placed around the bisector of the two tangents.
                Vector3d bisector = Tprev + Tnext;
                // Antiparallel tangents sum to zero, so Tprev is used as the bisector instead.
                if (!bisector.Unitize())
                {
                    bisector = Tprev;
                }

                // Unit axis perpendicular to the bisector, along the projected Tnext − Tprev.
                Vector3d bHat = PerpToBisector(bisector, Tprev, Tnext);

                // Bridge stations are offset from the midpoint of QS and QE toward the corner.
                Point3d pathCenter = 0.5 * (QS + QE);
                // Signed distance from the QS–QE midpoint to the corner along bHat. Its sign
                // decides which side the bridge stations move toward.
                double distToCorner = (W - pathCenter) * bHat;
                double sign = (distToCorner >= 0.0) ? 1.0 : -1.0;

                if (isWideObtuse)
                {
                    // Obtuse: one central wide-bridge station at the corner.
                    double u1 = settings.WideDepth * Math.Abs(distToCorner);
                    Point3d BR = pathCenter + sign * u1 * bHat;
                    Vector3d TBr = Tprev + Tnext;
                    if (!TBr.Unitize())
                    {
                        TBr = Tprev;
                    }

                    CanonicalFrame(TBr, true, frameX[segPrev], frameY[segPrev], out Vector3d axBR, out Vector3d ayBR);
                    createProfileRing(BR, TBr, axBR, ayBR, layerHeights[segNext]);
                }
                else
                {
                    // Acute / collinear-reversal: 2-station u-curve (FS + FE).
                    double cornerAngleDeg = cornerAngleRad * 180.0 / Math.PI;
                    // Maps the turn angle from 90°–180° onto 0.5–1. For example, a 135° turn
                    // places BL three quarters of the way toward the corner.
                    double blendFactor = 0.5 + 0.5 * ((cornerAngleDeg - 90.0) / 90.0);
                    double deepU = blendFactor * Math.Abs(distToCorner);
                    Point3d BL = pathCenter + sign * deepU * bHat;

                    // w̄ is the half-span along the bisector, capped by a fraction of the
                    // QS–QE distance so the stations stay within the corner.
                    double wBar = 0.5 * settings.ShallowSpan * (QE - QS).Length;
                    // The half-span is also capped at 45% of the QS–QE distance. With the default
                    // ShallowSpan of 0.506 this cap never applies, since 0.253 < 0.45.
                    double maxWBar = MAX_SETBACK_FRACTION * (QE - QS).Length;
                    wBar = Math.Min(wBar, maxWBar);

                    Point3d FS = BL - wBar * bisector;
                    Point3d FE = BL + wBar * bisector;

                    // Station tangents blend Tprev toward Tnext so the frames rotate smoothly
                    // across the corner.
                    Vector3d TFs = (1.0 - U1_BLEND) * Tprev + U1_BLEND * Tnext;
                    if (!TFs.Unitize())
                    {
                        TFs = bisector;
                    }

                    Vector3d TFe = (1.0 - U2_BLEND) * Tprev + U2_BLEND * Tnext;
                    if (!TFe.Unitize())
                    {
                        TFe = bisector;
                    }

                    CanonicalFrame(TFs, true, frameX[segPrev], frameY[segPrev], out Vector3d axFS, out Vector3d ayFS);
                    // FE's frame is seeded from FS's frame, so the frames rotate step by step
                    // through the corner.
                    CanonicalFrame(TFe, true, axFS, ayFS, out Vector3d axFE, out Vector3d ayFE);

                    // Each station's layer height is halfway between the waypoint's height and the
                    // neighbouring ring's height.
                    double lh_FS = Interpolate(layerHeights[y + 1], QS_lh, 0.5);
                    double lh_FE = Interpolate(layerHeights[y + 1], QE_lh, 0.5);

                    createProfileRing(FS, TFs, axFS, ayFS, lh_FS);
                    createProfileRing(FE, TFe, axFE, ayFE, lh_FE);
                }

                // Post-deposit ring `copyOffset` after the waypoint.
                createProfileRing(
                    QE,
                    Tnext,
                    frameX[segNext],
                    frameY[segNext],
                    QE_lh);
            }

            createProfileRing(
                wrap ? localPath[0] + 0.5 * segmentLengths[0] * segmentTangents[0] : localPath[originalCount - 1],
                segmentTangents[wrap ? 0 : numSegments - 1],
                frameX[wrap ? 0 : numSegments - 1],
                frameY[wrap ? 0 : numSegments - 1],
                wrap ? Interpolate(layerHeights[0], layerHeights[1], 0.5) : layerHeights[originalCount - 1]);

            // Normals are computed only after every ring is in place, so the shared vertices get
            // their smoothed normals.
            mesh.Normals.ComputeNormals();
            mesh.Compact();

            GlobalDebugger.Log($"--- Mesh Generation Complete: V={mesh.Vertices.Count}, F={mesh.Faces.Count}, IsValid={mesh.IsValid} ---");
            return mesh;
        }

        private static double Interpolate(double a, double b, double t) => ((1.0 - t) * a) + (t * b);

        /// <summary>
        /// Produces a profile-plane frame (X, Y) for the given tangent.
        /// Y is world +Z with its component along the tangent removed, and X = Y × T.
        /// For tangents parallel to ±Z, X is seeded from the previous frame's X (or from
        /// world X for the first segment) and Y = T × X.
        /// </summary>
        private static void CanonicalFrame(
            Vector3d T,
            bool hasPrev,
            Vector3d prevX,
            Vector3d prevY,
            out Vector3d X,
            out Vector3d Y)
        {
            // Keeps the profile's Y axis as close to world up as possible, so a bead's height
            // stays vertical on sloped paths.
            Vector3d zRef = Vector3d.ZAxis;
            double tz = T.Z;

            // Non-singular path: T is not parallel to ±ẑ.
            if ((1.0 - (tz * tz)) > 1e-12)
            {
                // Y as close to world Z as possible.
                Y = zRef - (tz * T);
                if (!Y.Unitize())
                {
                    // Fallback when the projection vanishes: Y = T × ẑ.
                    Y = Vector3d.CrossProduct(T, zRef);
                    if (!Y.Unitize())
                    {
                        Y = Vector3d.YAxis;
                    }
                }

                // X last, via Y × T.
                X = Vector3d.CrossProduct(Y, T);
                if (!X.Unitize())
                {
                    // Fallback when Y is parallel to T.
                    X = Vector3d.CrossProduct(zRef, T);
                    if (!X.Unitize())
                    {
                        X = Vector3d.XAxis;
                    }

                    Y = Vector3d.CrossProduct(T, X); // recompute to keep the basis consistent.
                    Y.Unitize();
                }
            }
            else if (hasPrev)
            {
                // Z-tangent singularity: seed X from the previous frame.
                X = prevX - (prevX * T * T);
                if (!X.Unitize())
                {
                    X = Vector3d.XAxis;
                }

                Y = Vector3d.CrossProduct(T, X);

                if (!Y.Unitize())
                {
                    Y = zRef;
                }
            }
            else
            {
                // Z-tangent singularity, first segment: no prev anchor, seed from world X.
                X = Vector3d.XAxis - (Vector3d.XAxis * T * T);

                if (!X.Unitize())
                {
                    X = Vector3d.YAxis;
                }

                Y = Vector3d.CrossProduct(T, X);
                if (!Y.Unitize())
                {
                    Y = zRef;
                }
            }
        }

        /// <summary>
        /// Per-ring offset along the profile's -Y axis: half the profile height scaled by
        /// sqrt(1 − tz²) / (1 + |tz|), where tz is the Z component of the toolpath direction.
        /// Returns zero for empty profiles and vertical directions.
        /// </summary>
        private static Vector3d PitchOffset(Vector3d toolpathDir, Vector3d yaxis, double profHeight)
        {
            // Shifts each ring down along -Y. On level paths the shift is half the profile height.
            // At 45° it is 0.5·h·0.707/1.707 ≈ 0.207·h, and vertical paths get no shift.
            if (profHeight <= 0.0)
            {
                return Vector3d.Zero;
            }

            double dot = Math.Abs(toolpathDir.Z);
            dot = Math.Min(1.0, Math.Max(0.0, dot));

            double denom = 1.0 - (dot * dot);
            if (denom < 1e-18)
            {
                return Vector3d.Zero;
            }

            double angleInView = Math.Sqrt(denom);
            double comp = angleInView / (1.0 + dot);
            return -0.5 * profHeight * comp * yaxis;
        }

        /// <summary>
        /// Rotation-search pairing between two equal-length rings: evaluates every cyclic shift
        /// as a candidate pairing and returns the shift that minimises the total sum of squared
        /// vertex distances. Because ring vertices sample a rotated profile plane, naive
        /// index-matching produces diagonal twist on curved paths.
        /// O(N²) per ring pair with small N in practice.
        /// </summary>
        private static int BestShift(
            System.Collections.Generic.List<Point3d> prev,
            System.Collections.Generic.List<Point3d> curr)
        {
            int n = prev.Count;
            int bestShift = 0;
            double bestDist = double.PositiveInfinity;

            // Tries every cyclic shift of the current ring. Ties keep the lowest shift, so shift 0
            // wins when rings are already aligned.
            for (int shift = 0; shift < n; shift++)
            {
                double dist = 0.0;
                for (int j = 0; j < n; j++)
                {
                    dist += prev[j].DistanceToSquared(curr[(j + shift) % n]);
                }

                if (dist < bestDist)
                {
                    bestDist = dist;
                    bestShift = shift;
                }
            }

            return bestShift;
        }

        /// <summary>
        /// Returns a unit vector lying in the plane perpendicular to the bisector, preferring
        /// the direction (Tnext − Tprev) projected into that plane. Falls back to an arbitrary
        /// perpendicular when Tprev and Tnext are near-antiparallel (collinear reversal), where
        /// the projected difference collapses to zero.
        /// </summary>
        private static Vector3d PerpToBisector(Vector3d b, Vector3d tprev, Vector3d tnext)
        {
            Vector3d diff = tnext - tprev;
            // Removes the component along the bisector, so the result lies in the plane
            // perpendicular to it.
            diff -= (diff * b) * b;
            if (diff.Unitize())
            {
                return diff;
            }

            // Seeds with world Z unless the bisector is nearly vertical, to keep the cross product
            // away from zero.
            Vector3d seed = Math.Abs(b.Z) < 0.9 ? Vector3d.ZAxis : Vector3d.XAxis;
            diff = Vector3d.CrossProduct(b, seed);

            if (!diff.Unitize())
            {
                seed = Vector3d.YAxis;
                diff = Vector3d.CrossProduct(b, seed);
                if (!diff.Unitize())
                {
                    diff = Vector3d.XAxis;
                }
            }

            return diff;
        }
    }
}
