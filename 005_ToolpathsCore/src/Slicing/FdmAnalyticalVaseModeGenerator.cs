/*
 * Turns one closed surface into a continuous vase-mode spiral toolpath, plus flat contour rings
 * for the shifted bottom and top bands. Generate picks which surface direction runs around the
 * axis and which runs up the wall, and builds a CumulativeIntegral of the inverse layer-height
 * field. It then walks a layer counter in small equal steps. Each step gives a turn angle, which
 * EvaluateAngularU maps to the angular parameter, and a normalized height from the integral's
 * Invert, which GetVForAngularU turns into a profile parameter. The points are de-duplicated,
 * optionally resampled by length and optionally re-pitched. The static Log helpers only report
 * when GlobalDebugger is enabled and do not change any output.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Rhino;
using Rhino.Geometry;
using Toolpaths.Core.Infill;

namespace Toolpaths.Core.Slicing
{
    // Analytical vase-mode spiral generation for closed surfaces.
    // The inverse layer-height field is integrated once over the profile. For each
    // generated point, the profile coordinate at its target height is found by
    // bisection followed by Newton refinement.
    public static class FdmAnalyticalVaseModeGenerator
    {
        private const int MaxNewtonIterations = 12;
        private const double NewtonTolerance = 1e-8;

        /// <summary>
        /// Returns a failure before any sampling when the geometry is missing or invalid, divisions
        /// is below 3, no surface can be extracted, the bounding box fails, or the shifts use up
        /// the whole height. Past those checks it always returns success, even when fewer than two
        /// points survive, in which case the curve outputs are null. In Angle sampling, divisions
        /// is the number of fine points per unit of layer count.
        /// </summary>
        public static FdmVaseModeResult Generate(
            GeometryBase geometry,
            Point3d center,
            int divisions,
            FdmLayerHeightField layerHeightField,
            Point3d? startPoint,
            IEnumerable<double> shiftStart,
            IEnumerable<double> shiftEnd,
            double modelTolerance = 0.001,
            int staggerCycle = 1,
            FdmVasePitchMode pitchMode = FdmVasePitchMode.AngleBased,
            FdmVaseSamplingMode samplingMode = FdmVaseSamplingMode.Angle,
            double samplingDistance = 0)
        {
            // Elapsed ticks are returned as thetaWalkTimeTicks.
            var stopwatch = Stopwatch.StartNew();
            var warnings = new List<string>();

            if (GlobalDebugger.IsEnabled)
            {
                GlobalDebugger.Log("[vase-math] FdmAnalyticalVaseModeGenerator.Generate started.");
                if (geometry != null)
                {
                    GlobalDebugger.Log($"[vase-math] Geometry type: {geometry.GetType().Name}, IsValid: {geometry.IsValid}");
                }
            }

            if (geometry == null || !geometry.IsValid)
                return FdmVaseModeResult.Failure("Input geometry must be valid.");

            if (divisions < 3)
                return FdmVaseModeResult.Failure("Divisions must be at least 3.");

            Surface surface = null;
            var brep = geometry as Brep;
            if (brep != null)
            {
                if (brep.Faces.Count > 0)
                {
                    // UnderlyingSurface is the untrimmed surface, so face trims are ignored and
                    // the whole surface domain is walked.
                    surface = brep.Faces[0].UnderlyingSurface();
                    if (brep.Faces.Count > 1)
                    {
                        warnings.Add("Input Brep contains multiple faces. Only the first face was used for analytical vase mode.");
                    }
                }
            }
            else if (geometry is Extrusion extrusion)
            {
                // Only the first face of the converted Brep is used, and no multi-face warning is
                // raised in this branch.
                var extBrep = extrusion.ToBrep();
                if (extBrep != null && extBrep.Faces.Count > 0)
                {
                    surface = extBrep.Faces[0].UnderlyingSurface();
                }
            }
            else if (geometry is Surface surf)
            {
                surface = surf;
            }

            if (surface == null)
            {
                return FdmVaseModeResult.Failure("Analytical vase mode requires a Surface or single-face Brep/Extrusion. Meshes are not supported; please convert to a surface or use the standard mesh-based Vase Mode component.");
            }

            // The accurate box's minimum Z becomes the zero for every height below, so all heights
            // and shifts are measured from the surface's lowest point.
            var sBounds = surface.GetBoundingBox(true);
            if (!sBounds.IsValid)
                return FdmVaseModeResult.Failure("Failed to compute surface bounding box.");

            // The print axis is always world Z through the X and Y of center; Unitize leaves it
            // unchanged.
            var axisDir = Vector3d.ZAxis;
            axisDir.Unitize();
            var axisBase = new Point3d(center.X, center.Y, sBounds.Min.Z);

            // Height of a point above axisBase along the axis; with axisDir equal to Z this is
            // pt.Z minus the box minimum.
            double ProjectZ(Point3d pt) => Vector3d.Multiply(pt - axisBase, axisDir);

            var uDomain = surface.Domain(0);
            var vDomain = surface.Domain(1);

            // uDir indexes the surface direction that runs around the axis (angular) and vDir the
            // one that runs up the wall (profile); every PointAt below swaps its arguments when
            // vDir is 0.
            int uDir = 0;
            int vDir = 1;

            // A direction that is closed while the other is open is taken as the angular one.
            if (surface.IsClosed(0) && !surface.IsClosed(1))
            {
                uDir = 0;
                vDir = 1;
            }
            else if (surface.IsClosed(1) && !surface.IsClosed(0))
            {
                uDir = 1;
                vDir = 0;
            }
            else
            {
                // When both or neither direction is closed, the direction whose ends, sampled at
                // the other direction's midpoint, differ more in height becomes the profile.
                // Example: crossing U changes height by 40 and crossing V by 2, so U is the
                // profile (vDir = 0) and V the angular direction.
                var hUMin = surface.PointAt(uDomain.Min, vDomain.Mid);
                var hUMax = surface.PointAt(uDomain.Max, vDomain.Mid);
                var hDiffU = Math.Abs(ProjectZ(hUMax) - ProjectZ(hUMin));
                
                var hVMin = surface.PointAt(uDomain.Mid, vDomain.Min);
                var hVMax = surface.PointAt(uDomain.Mid, vDomain.Max);
                var hDiffV = Math.Abs(ProjectZ(hVMax) - ProjectZ(hVMin));
                
                if (hDiffU > hDiffV)
                {
                    uDir = 1;
                    vDir = 0;
                }
                else
                {
                    uDir = 0;
                    vDir = 1;
                }
            }

            // Re-read so that uDomain is now the angular domain and vDomain the profile domain;
            // the local functions below capture these variables.
            uDomain = surface.Domain(uDir);
            vDomain = surface.Domain(vDir);

            // Height at profile parameter v along the middle of the angular domain; used only to
            // find the overall height range.
            double GetSurfaceZ(double v)
            {
                double uMid = uDomain.Mid;
                var testPt = vDir == 1 ? surface.PointAt(uMid, v) : surface.PointAt(v, uMid);
                return ProjectZ(testPt);
            }

            double GetSurfaceZAt(double angularU, double profileV)
            {
                var pt = vDir == 1 ? surface.PointAt(angularU, profileV) : surface.PointAt(profileV, angularU);
                return ProjectZ(pt);
            }

            // The profile may run top-down, so the two end heights are sorted. Example: ends at 52
            // and 2 give height0 = 2, height1 = 52 and rawSpan = 50.
            double hMin = GetSurfaceZ(vDomain.Min);
            double hMax = GetSurfaceZ(vDomain.Max);

            double height0 = Math.Min(hMin, hMax);
            double height1 = Math.Max(hMin, hMax);
            double rawSpan = height1 - height0;

            // A null shift list becomes empty, and NaN or infinite entries are dropped.
            var shiftsStart = shiftStart?.Where(RhinoMath.IsValidDouble).ToList() ?? new List<double>();
            var shiftsEnd = shiftEnd?.Where(RhinoMath.IsValidDouble).ToList() ?? new List<double>();

            // Only positive shifts count toward the excluded bottom and top bands; start shifts
            // {0.2, -1, 0.4} give bottomShift 0.6.
            double bottomShift = shiftsStart.Sum(v => Math.Max(0.0, v));
            double topShift = shiftsEnd.Sum(v => Math.Max(0.0, v));
            // Clamped at zero, so shifts larger than the height lead to the failure just below
            // instead of a negative span.
            double usableSpan = Math.Max(0.0, rawSpan - bottomShift - topShift);

            if (GlobalDebugger.IsEnabled)
            {
                GlobalDebugger.Log($"[vase-math] Surface domains: U={surface.Domain(0)}, V={surface.Domain(1)}");
                GlobalDebugger.Log($"[vase-math] UClosed={surface.IsClosed(0)}, VClosed={surface.IsClosed(1)}");
                GlobalDebugger.Log($"[vase-math] uDir (angular)={uDir}, vDir (profile)={vDir}");
                GlobalDebugger.Log($"[vase-math] uDomain={uDomain}, vDomain={vDomain}");
                GlobalDebugger.Log($"[vase-math] Heights: hMin={hMin:F4}, hMax={hMax:F4}, rawSpan={rawSpan:F4}");
                GlobalDebugger.Log($"[vase-math] Shifts: bottomShift={bottomShift:F4}, topShift={topShift:F4}, usableSpan={usableSpan:F4}");
            }

            if (usableSpan <= RhinoMath.ZeroTolerance)
                return FdmVaseModeResult.Failure("No usable height remains after applying start/end shifts.");

            // Without a field, the layer height is 1.0 everywhere.
            var field = layerHeightField ?? FdmLayerHeightField.CreateConstant(1.0);
            var integral = new CumulativeIntegral(field, usableSpan);
            double g1 = integral.Total;
            // Number of spiral turns: usableSpan times the integral of 1/h over normalized height.
            // With a constant field of 0.2 and usableSpan 50, g1 = 5 and effectiveLayers = 250.
            double effectiveLayers = usableSpan * g1;
            
            LogFieldDiagnostics(field, effectiveLayers);
            if (GlobalDebugger.IsEnabled)
            {
                GlobalDebugger.Log($"[vase-math][integral] adaptiveSamples={integral.SampleCount}, effectiveLayers={effectiveLayers:F6}, " +
                    $"minPhysicalStep={integral.MinPhysicalStep:F6}, maxPhysicalStep={integral.MaxPhysicalStep:F6}");
            }

            // In Angle mode each unit of layer count gets exactly divisions points. The length
            // modes walk a denser chain first and resample it by length later.
            int finePointDivisions = divisions;
            if (samplingMode != FdmVaseSamplingMode.Angle)
            {
                // For length sampling, make fine segments shorter than target spacing to avoid chordal overrun.
                // e.g. if target spacing is 20mm, make fine segments 5mm.
                double minSegLength = samplingDistance > 1e-9 ? samplingDistance / 4.0 : 1.0;
                
                var bounds = sBounds;
                double dx = bounds.Max.X - bounds.Min.X;
                double dy = bounds.Max.Y - bounds.Min.Y;
                // Circumference estimate from the larger footprint side; anything below 1 unit is
                // replaced by 100. Example: an 80 x 60 box with samplingDistance 20 gives
                // minSegLength 5, a perimeter of about 251.3 and reqFine 51, so the result is
                // max(4 * divisions, 51).
                double roughPerimeter = Math.PI * Math.Max(dx, dy);
                if (roughPerimeter < 1.0) roughPerimeter = 100.0;
                
                int reqFine = (int)Math.Ceiling(roughPerimeter / minSegLength);
                finePointDivisions = Math.Max(divisions * 4, reqFine);
                // Never below divisions, but capped at 1000, and the cap wins even when divisions
                // itself is above 1000.
                finePointDivisions = Math.Min(1000, Math.Max(finePointDivisions, divisions));
            }

            // Layer-count increment per fine point; one full turn takes finePointDivisions steps.
            double du = 1.0 / finePointDivisions;
            // With staggerCycle s above 1, each layer turns slightly more than 360 degrees.
            // Example: s = 2 and divisions = 100 give 200/199, so each layer adds 2π/199 of extra
            // rotation, and after 199 layers the extra adds up to one full turn.
            double spiralMultiplier = staggerCycle > 1 ? staggerCycle * divisions / (staggerCycle * divisions - 1.0) : 1.0;

            // Builds the frame for angles. Z×X is world +Y and Z×Y is −X, so angle 0 points along
            // +Y and angles increase toward −X. The Y-axis fallback only applies to an axis
            // parallel to X.
            var axisX = Vector3d.CrossProduct(axisDir, Vector3d.XAxis);
            if (!axisX.Unitize())
            {
                axisX = Vector3d.CrossProduct(axisDir, Vector3d.YAxis);
                axisX.Unitize();
            }
            var axisY = Vector3d.CrossProduct(axisDir, axisX);
            axisY.Unitize();

            // Only the start point's direction around the axis is used and its height is ignored;
            // no point, or a point on the axis, leaves the angle at 0.
            double startAngle = 0.0;
            if (startPoint.HasValue && startPoint.Value.IsValid)
            {
                var diff = startPoint.Value - axisBase;
                double dot = Vector3d.Multiply(diff, axisDir);
                var radial = diff - (axisDir * dot);
                if (radial.Unitize())
                {
                    double x = Vector3d.Multiply(radial, axisX);
                    double y = Vector3d.Multiply(radial, axisY);
                    startAngle = Math.Atan2(y, x);
                }
            }

            // Two probes at mid-profile, at the start of the angular domain and 10% along it, give
            // the seam angle (thetaMin) and the way increasing u turns.
            var ptAngMin = vDir == 1 ? surface.PointAt(uDomain.Min, vDomain.Mid) : surface.PointAt(vDomain.Mid, uDomain.Min);
            var ptAngMid = vDir == 1 ? surface.PointAt(uDomain.Min + 0.1 * uDomain.Length, vDomain.Mid) : surface.PointAt(vDomain.Mid, uDomain.Min + 0.1 * uDomain.Length);

            double thetaMin = GetAngleAtPoint(ptAngMin, axisBase, axisDir, axisX, axisY);
            double thetaMid = GetAngleAtPoint(ptAngMid, axisBase, axisDir, axisX, axisY);
            
            // Wraps the difference into [−π, π) so that a step across the atan2 branch cut reads
            // as its short signed value. Example: thetaMin = 3.0 and thetaMid = −2.9 give a raw
            // −5.9, wrapped to about +0.38, so u runs the same way as the angle.
            double angleDiff = thetaMid - thetaMin;
            angleDiff = (angleDiff + Math.PI) % (2 * Math.PI);
            if (angleDiff < 0) angleDiff += 2 * Math.PI;
            angleDiff -= Math.PI;

            // True when the angle decreases as u increases; EvaluateAngularU then counts the
            // fraction from the other end of the domain.
            bool uDirectionReversed = angleDiff < 0;

            if (GlobalDebugger.IsEnabled)
            {
                GlobalDebugger.Log($"[vase-math] Mapping: thetaMin={thetaMin:F4}, thetaMid={thetaMid:F4}, diff={angleDiff:F4}, uDirectionReversed={uDirectionReversed}");
            }

            // Maps a spiral angle to the angular parameter, taking angle as proportional to
            // parameter around the turn, with the seam at thetaMin. Example: thetaMin + π/2 gives
            // relU 0.25, or 0.75 when reversed. Adding any multiple of 2π to the target gives the
            // same u.
            double EvaluateAngularU(double targetAngle)
            {
                double targetMod = targetAngle % (2 * Math.PI);
                if (targetMod < 0) targetMod += 2 * Math.PI;

                double diff = targetMod - thetaMin;
                diff %= (2 * Math.PI);
                if (diff < 0) diff += 2 * Math.PI;

                double relU = diff / (2 * Math.PI);
                if (uDirectionReversed) relU = 1.0 - relU;

                return uDomain.Min + relU * uDomain.Length;
            }

            // Counters and extremes used only in the debug summary; solverEvents keeps at most
            // eight sample messages.
            int heightSolveCount = 0;
            int topRegionSolveCount = 0;
            int flatDerivativeFallbackCount = 0;
            int escapedBracketFallbackCount = 0;
            int invalidNewtonFallbackCount = 0;
            double minAbsTopDerivative = double.MaxValue;
            double maxHeightSolveError = 0.0;
            double maxSharedVHeightDrift = 0.0;
            var solverEvents = new List<string>(8);

            // Finds the profile parameter at which the surface, at a fixed angular parameter,
            // reaches height hTarget. The bisection relies on height changing monotonically
            // between the profile ends. With enableDetection set, a near-flat slope or a Newton
            // step far outside the bracket stops refinement and sets unstableTopRegion. The
            // bisection estimate is then returned and used all the same.
            double GetVForAngularU(double hTarget, double angularU, bool enableDetection, out bool unstableTopRegion)
            {
                unstableTopRegion = false;
                heightSolveCount++;
                if (enableDetection) topRegionSolveCount++;

                double vMin = vDomain.Min;
                double vMax = vDomain.Max;

                double tMin = GetSurfaceZAt(angularU, vMin);
                double tMax = GetSurfaceZAt(angularU, vMax);

                // Orders the bracket so that tMin is the lower end, whichever way the profile
                // parameter runs.
                if (tMin > tMax)
                {
                    double tempV = vMin; vMin = vMax; vMax = tempV;
                    double tempT = tMin; tMin = tMax; tMax = tempT;
                }

                // Targets at or beyond either end return that end's parameter directly, with no
                // refinement or error tracking.
                if (hTarget <= tMin) return vMin;
                if (hTarget >= tMax) return vMax;

                // Twenty halvings shrink the bracket to 2^-20, about one millionth, of the profile
                // domain.
                for (int i = 0; i < 20; i++)
                {
                    double mid = 0.5 * (vMin + vMax);
                    double tMid = GetSurfaceZAt(angularU, mid);

                    if (tMid < hTarget) vMin = mid;
                    else vMax = mid;
                }

                // originalV is the bisection answer that every fallback returns. vRange is the
                // final bracket width, used to judge whether a Newton step has jumped too far.
                double v = 0.5 * (vMin + vMax);
                double originalV = v;
                double vRange = Math.Abs(vMax - vMin);

                // Up to six Newton steps on height(v) − hTarget, using the surface's analytic
                // first derivative.
                for (int iter = 0; iter < 6; iter++)
                {
                    Point3d pt;
                    Vector3d[] derivs;

                    double t_val;
                    double dt_dv_raw;

                    if (vDir == 1)
                    {
                        surface.Evaluate(angularU, v, 1, out pt, out derivs);
                        t_val = ProjectZ(pt);
                        // The derivative along the profile direction, projected on the axis, gives
                        // d(height)/dv. derivs[1] is the surface-v derivative and derivs[0] the
                        // surface-u one, chosen to match vDir.
                        dt_dv_raw = Vector3d.Multiply(derivs[1], axisDir);
                    }
                    else
                    {
                        surface.Evaluate(v, angularU, 1, out pt, out derivs);
                        t_val = ProjectZ(pt);
                        dt_dv_raw = Vector3d.Multiply(derivs[0], axisDir);
                    }

                    double err = t_val - hTarget;
                    if (enableDetection)
                        minAbsTopDerivative = Math.Min(minAbsTopDerivative, Math.Abs(dt_dv_raw));

                    // A slope below 1e-4 aborts only in the top region; elsewhere the division
                    // goes ahead and the clamp and NaN check below deal with the result.
                    if (enableDetection && Math.Abs(dt_dv_raw) < 1e-4)
                    {
                        unstableTopRegion = true;
                        flatDerivativeFallbackCount++;
                        if (solverEvents.Count < 8)
                            solverEvents.Add($"flat h={hTarget:F6} v={v:F6} dH={dt_dv_raw:E3} err={err:E3}");
                        return originalV;
                    }

                    double next = v - err / dt_dv_raw;
                    double minV = Math.Min(vMin, vMax);
                    double maxV = Math.Max(vMin, vMax);
                    double bracketMargin = vRange * 2.0;
                    // A step landing more than twice the bracket width outside the bracket is
                    // treated as divergence. Example: the bracket [0.400000, 0.400001] accepts
                    // next only within about [0.399998, 0.400003].
                    if (enableDetection && (next < minV - bracketMargin || next > maxV + bracketMargin))
                    {
                        unstableTopRegion = true;
                        escapedBracketFallbackCount++;
                        if (solverEvents.Count < 8)
                            solverEvents.Add($"bracket h={hTarget:F6} v={v:F6} next={next:F6} range=[{minV:F6},{maxV:F6}]");
                        return originalV;
                    }

                    // Clamping turns an infinite step into a domain end, while a NaN step such as
                    // 0/0 stays NaN and is caught next.
                    next = Math.Max(vDomain.Min, Math.Min(vDomain.Max, next));

                    // NaN marks the solve unstable only in the top region, but the counter and
                    // event log record it in every region.
                    if (double.IsNaN(next) || double.IsInfinity(next))
                    {
                        if (enableDetection) unstableTopRegion = true;
                        invalidNewtonFallbackCount++;
                        if (solverEvents.Count < 8)
                            solverEvents.Add($"invalid h={hTarget:F6} v={v:F6} dH={dt_dv_raw:E3} next={next}");
                        return originalV;
                    }

                    // Converged once the step is below 1e-9 in parameter units.
                    if (Math.Abs(next - v) < 1E-9)
                    {
                        v = next;
                        break;
                    }

                    v = next;
                }

                // Records the remaining height error only for Newton results that are accepted;
                // fallback returns skip this.
                maxHeightSolveError = Math.Max(maxHeightSolveError, Math.Abs(GetSurfaceZAt(angularU, v) - hTarget));
                return Math.Max(vDomain.Min, Math.Min(vDomain.Max, v));
            }

            // Converts a layer count into a normalized height in [0, 1]: dividing by usableSpan
            // gives a value of G = ∫1/h, which the integral then inverts. initialU is passed as
            // the lower bound, so interior results never fall below the previous call's result.
            double SolveTargetUToActualU(double targetLayerUnits, double initialU)
            {
                if (usableSpan <= 0.0) return 0.0;
                double targetGNorm = targetLayerUnits / usableSpan;
                if (targetGNorm <= 0.0) return 0.0;
                // effectiveLayers / usableSpan equals g1, so the last spiral point lands exactly
                // on this branch and reaches the top.
                if (targetGNorm >= g1) return 1.0;
                return integral.Invert(targetGNorm, initialU);
            }

            // Builds flat rings stacked from startZVal to endZVal at the field's layer heights,
            // one single-curve list per layer. Returns none when the shifts add up to nothing
            // positive.
            List<IReadOnlyList<Curve>> BuildAnalyticalSpiralContours(IEnumerable<double> shifts, double startZVal, double endZVal)
            {
                var resultContours = new List<IReadOnlyList<Curve>>();

                void AddContourAtHeight(double zHeight)
                {
                    var contourPoints = new List<Point3d>();
                    // Each ring samples the whole angular domain at 129 parameters, both ends
                    // included, so on a closed direction its first and last points coincide.
                    int contourSamples = 128;
                    for (int i = 0; i <= contourSamples; i++)
                    {
                        double t = (double)i / contourSamples;
                        double angularU = uDomain.Min + t * uDomain.Length;
                        // Detection is off, so near-flat regions never cut refinement short for
                        // rings.
                        double profileV = GetVForAngularU(zHeight, angularU, false, out _);
                        var contourPoint = vDir == 1 ? surface.PointAt(angularU, profileV) : surface.PointAt(profileV, angularU);
                        contourPoints.Add(contourPoint);
                    }

                    var contour = new PolylineCurve(contourPoints);
                    resultContours.Add(new PolylineCurve[] { contour });
                }

                var validShifts = shifts?.Where(RhinoMath.IsValidDouble).ToList() ?? new List<double>();
                double totalShift = validShifts.Sum(val => Math.Max(0.0, val));
                if (totalShift <= RhinoMath.ZeroTolerance)
                    return resultContours;

                double currentZ = startZVal;
                double endTolerance = Math.Max(1e-7, modelTolerance * 0.01);
                // Steps up by the field's layer height. The first ring is one layer above
                // startZVal, and the last is snapped to endZVal when it lands within endTolerance.
                // Example: startZ 0, endZ 0.6 and a constant 0.2 give rings at 0.2, 0.4 and 0.6.
                while (currentZ < endZVal - endTolerance)
                {
                    // The field is looked up at the height divided by rawSpan, the full surface
                    // height.
                    double normalizedZ = rawSpan > 1e-9 ? currentZ / rawSpan : 0.0;
                    double layerHeight = field.Evaluate(normalizedZ);
                    // Heights below 0.01 are raised to 0.01 so the loop always advances.
                    if (layerHeight < 0.01) layerHeight = 0.01;
                    double nextZ = currentZ + layerHeight;
                    // A layer that would overshoot the band by more than the tolerance is not
                    // added, so the last ring then stays below endZVal.
                    if (nextZ > endZVal + endTolerance)
                        break;

                    if (Math.Abs(nextZ - endZVal) <= endTolerance)
                    {
                        AddContourAtHeight(endZVal);
                        break;
                    }

                    AddContourAtHeight(nextZ);
                    currentZ = nextZ;
                }

                return resultContours;
            }

            var finePoints = new List<Point3d>();
            
            // Regular steps cover floor(effectiveLayers × finePointDivisions) increments, and any
            // leftover fraction gets one extra point at exactly effectiveLayers. Example: 2.35
            // layers with 10 divisions give 23 regular steps, hasRemainder true, stepCount 24 and
            // 25 points, the last at lambda 2.35.
            int fineStepCount = (int)Math.Floor(effectiveLayers * finePointDivisions);
            bool hasRemainder = (effectiveLayers - fineStepCount * du) > 1e-10;
            int stepCount = fineStepCount + (hasRemainder ? 1 : 0);

            // Drift diagnostics run on at most about 512 evenly spread points.
            int logStride = Math.Max(1, stepCount / 512);
            // Previous normalized height, passed as the lower bound so that heights never step
            // down along the spiral.
            double lastHeightForDrift = 0.0;

            if (GlobalDebugger.IsEnabled)
            {
                GlobalDebugger.Log($"[vase-math][walk-summary] effectiveLayers={effectiveLayers:F6}, divisions={finePointDivisions}, " +
                    $"regularSteps={fineStepCount}, exactEndpoint={hasRemainder}, totalPoints={stepCount + 1}");
            }

            // Spiral loop
            for (int i = 0; i <= stepCount; i++)
            {
                // Layer count walked so far. It drives both angle and height, so one unit is one
                // turn and one layer of height.
                double lambda = (hasRemainder && i == stepCount) ? effectiveLayers : Math.Min(i * du, effectiveLayers);
                // The angle grows 2π per layer, scaled by the stagger multiplier and offset so
                // that point 0 sits at the start angle.
                double theta = (2.0 * Math.PI * lambda) * spiralMultiplier + startAngle;
                double u = EvaluateAngularU(theta);
                double v;
                double normalizedHeight = SolveTargetUToActualU(lambda, lastHeightForDrift);
                lastHeightForDrift = normalizedHeight;
                double targetHeight = usableSpan * normalizedHeight;
                // targetHeight is measured from the bottom of the usable band; adding bottomShift
                // puts it in the axisBase frame that GetVForAngularU uses.
                double zTarget = bottomShift + targetHeight;
                // Only the top 8% of the usable span enables the flat-slope and bracket checks.
                bool isTopRegion = targetHeight > 0.92 * usableSpan;
                bool unstableTop = false;

                if (GlobalDebugger.IsEnabled && (i % logStride == 0 || i == stepCount))
                {
                    // Debug only: solves once at mid-angle and measures how far that single
                    // profile parameter misses the target at this point's own angle. It also adds
                    // to the solver counters.
                    double heightV = GetVForAngularU(zTarget, uDomain.Mid, false, out _);
                    maxSharedVHeightDrift = Math.Max(
                        maxSharedVHeightDrift,
                        Math.Abs(GetSurfaceZAt(u, heightV) - zTarget));
                }

                // The real solve, at this point's own angular parameter; unstableTop only feeds
                // logging.
                v = GetVForAngularU(zTarget, u, isTopRegion, out unstableTop);

                var fineP = vDir == 1 ? surface.PointAt(u, v) : surface.PointAt(v, u);
                finePoints.Add(fineP);

                if (GlobalDebugger.IsEnabled && (i <= 2 || i >= stepCount - 5 && i <= stepCount))
                {
                    GlobalDebugger.Log($"[vase-math] spiral[{i}]: lambda={lambda:F4} theta={theta:F4} u={u:F4} v={v:F4} pt=({fineP.X:F3},{fineP.Y:F3},{fineP.Z:F3}) unstable={unstableTop}");
                }
            }

            if (GlobalDebugger.IsEnabled)
            {
                GlobalDebugger.Log($"[vase-math] Spiral loop done. steps={stepCount} finePoints.Count={finePoints.Count}");
                string minDerivativeText = minAbsTopDerivative < double.MaxValue
                    ? minAbsTopDerivative.ToString("E3")
                    : "n/a";
                GlobalDebugger.Log($"[vase-math][solver-summary] solves={heightSolveCount}, topRegion={topRegionSolveCount}, " +
                    $"fallbacks(flat/bracket/invalid)={flatDerivativeFallbackCount}/{escapedBracketFallbackCount}/{invalidNewtonFallbackCount}, " +
                    $"minAbsTopDerivative={minDerivativeText}, maxHeightError={maxHeightSolveError:E3}, " +
                    $"maxSharedVHeightDrift={maxSharedVHeightDrift:F6}");
                if (solverEvents.Count > 0)
                {
                    GlobalDebugger.LogLimited(
                        "vase-math-solver-events",
                        "[vase-math][solver-events]\n" +
                        string.Join("\n", solverEvents.Select(e => "  " + e)),
                        limit: 20,
                        includeBacktrace: true);
                }
                if (finePoints.Count > 0)
                {
                    var fp0 = finePoints[0];
                    var fp1 = finePoints[finePoints.Count - 1];
                    GlobalDebugger.Log($"[vase-math] Helix first=({fp0.X:F3},{fp0.Y:F3},{fp0.Z:F3}) last=({fp1.X:F3},{fp1.Y:F3},{fp1.Z:F3})");
                }
            }

            LogPointChainDiagnostics(
                "surface-walk",
                finePoints,
                axisBase,
                axisDir,
                axisX,
                axisY,
                usableSpan,
                modelTolerance);

            // Drops a point that lies within a tenth of the model tolerance of the last kept
            // point, 1e-4 for tolerance 0.001. Comparing with the last kept point rather than the
            // raw neighbour collapses a run of tiny steps until their total exceeds the threshold.
            double dupTol = modelTolerance * 0.1;
            var cleanPoints = new List<Point3d>(finePoints.Count);
            if (finePoints.Count > 0)
            {
                cleanPoints.Add(finePoints[0]);
                for (int i = 1; i < finePoints.Count; i++)
                {
                    if (finePoints[i].DistanceTo(cleanPoints[cleanPoints.Count - 1]) > dupTol)
                        cleanPoints.Add(finePoints[i]);
                }
            }

            if (GlobalDebugger.IsEnabled)
            {
                GlobalDebugger.Log($"[vase-math] After dedup: {finePoints.Count} → {cleanPoints.Count} pts (dupTol={dupTol:G3})");
            }

            // Null with fewer than two points. Otherwise this deduplicated chain becomes the curve
            // output, whatever the sampling or pitch mode.
            PolylineCurve unsampledHelix = cleanPoints.Count >= 2 ? new PolylineCurve(cleanPoints) : null;
            GlobalDebugger.Log($"[vase-math] unsampledHelix: IsValid={unsampledHelix != null && unsampledHelix.IsValid}, pts={cleanPoints.Count}");
            VasePitchDiagnostics.LogPointChain(
                "analytical",
                "unsampled-output",
                cleanPoints,
                axisBase,
                axisDir,
                field,
                usableSpan);

            var resampledPoints = new List<Point3d>();
            // Angle mode keeps every cleaned point. The length modes spread points evenly by arc
            // length along the polyline, and fall back to the cleaned points when the polyline is
            // missing or invalid.
            if (samplingMode == FdmVaseSamplingMode.Angle)
            {
                resampledPoints.AddRange(cleanPoints);
                GlobalDebugger.Log($"[vase-math] Sampling=Angle: resampledPoints.Count={resampledPoints.Count}");
            }
            else
            {
                if (unsampledHelix != null && unsampledHelix.IsValid)
                {
                    double helixLen = unsampledHelix.GetLength();
                    // The point count comes from samplingDistance, or from the cleaned-point count
                    // when the distance or the length cannot be used.
                    int targetCount = ResolveLengthTargetPointCount(unsampledHelix, cleanPoints.Count, samplingDistance);
                    GlobalDebugger.Log($"[vase-math] Sampling=LengthGlobal: helixLen={helixLen:F3} samplingDistance={samplingDistance:F3} targetCount={targetCount}");
                    resampledPoints = ResampleByLengthGlobal(unsampledHelix, targetCount);
                    GlobalDebugger.Log($"[vase-math] ResampleByLengthGlobal result: resampledPoints.Count={resampledPoints.Count}");
                }
                else
                {
                    GlobalDebugger.Log("[vase-math] Sampling=LengthGlobal: unsampledHelix invalid, falling back to cleanPoints.");
                    resampledPoints.AddRange(cleanPoints);
                }
            }

            LogPointChainDiagnostics(
                "resampled",
                resampledPoints,
                axisBase,
                axisDir,
                axisX,
                axisY,
                usableSpan,
                modelTolerance);

            // A single-chain list. Element 0 is replaced on remap, so primaryRemappedPoints and
            // finalCenterLines[0] always refer to the same list.
            var finalCenterLines = new List<List<Point3d>> { resampledPoints };
            var primaryRemappedPoints = resampledPoints;

            // Optional pitch mode remapping; this runs on the final helix only.
            GlobalDebugger.Log($"[vase-math] PitchMode={pitchMode}, input to pitch remap: {resampledPoints.Count} pts");
            // Both remaps move points only along the axis, keep the point count, and leave the
            // chain's first and last points at their heights.
            if (pitchMode == FdmVasePitchMode.ConstantPerLayer)
            {
                finalCenterLines[0] = RemapPointsToConstantPitchPerLayer(resampledPoints, axisBase, axisDir, axisX, axisY);
                primaryRemappedPoints = finalCenterLines[0];
                GlobalDebugger.Log($"[vase-math] ConstantPerLayer remap output: {primaryRemappedPoints.Count} pts");
            }
            else if (pitchMode == FdmVasePitchMode.GlobalConstant)
            {
                finalCenterLines[0] = RemapPointsToConstantPitchGlobal(resampledPoints, axisBase, axisDir);
                primaryRemappedPoints = finalCenterLines[0];
                GlobalDebugger.Log($"[vase-math] GlobalConstant remap output: {primaryRemappedPoints.Count} pts");
            }

            LogPitchRemapDiagnostics(
                pitchMode,
                resampledPoints,
                primaryRemappedPoints,
                axisBase,
                axisDir,
                axisX,
                axisY,
                modelTolerance);

            LogPointChainDiagnostics(
                "pitch-output",
                primaryRemappedPoints,
                axisBase,
                axisDir,
                axisX,
                axisY,
                usableSpan,
                modelTolerance);

            VasePitchDiagnostics.LogPointChains(
                "analytical",
                "final-helix",
                finalCenterLines,
                axisBase,
                axisDir,
                field,
                usableSpan);

            // Bottom-band rings run from height 0 (the box minimum) to bottomShift, and top-band
            // rings from rawSpan − topShift to rawSpan.
            var startContours = BuildAnalyticalSpiralContours(
                shiftsStart,
                0.0,
                bottomShift);

            var endContours = BuildAnalyticalSpiralContours(
                shiftsEnd,
                rawSpan - topShift,
                rawSpan);

            stopwatch.Stop();
            long ticks = stopwatch.ElapsedTicks;
            long elapsedMs = stopwatch.ElapsedMilliseconds;

            if (GlobalDebugger.IsEnabled)
            {
                GlobalDebugger.Log($"[vase-math] Generation completed. FinePoints={finePoints.Count}, ResampledPoints={resampledPoints.Count}");
                GlobalDebugger.Log($"[vase-math] StartContours={startContours.Count} layers, EndContours={endContours.Count} layers. Total time: {elapsedMs}ms.");
            }

            // Curve output is the unsampled helix when it is valid, otherwise a new polyline of
            // the same points, otherwise null.
            var centerLineOut = unsampledHelix != null && unsampledHelix.IsValid
                ? unsampledHelix
                : cleanPoints.Count >= 2
                    ? new PolylineCurve(cleanPoints)
                    : null;

            // The curve outputs carry the deduplicated helix, while thetaWalkPoints and
            // thetaWalkPointChains carry the resampled, pitch-remapped points. Mesh outputs and
            // the fitted radius are passed as null or zero, and segmentCount counts segments of
            // the cleaned chain.
            return FdmVaseModeResult.CreateSuccess(
                meshes: null,
                intersectionSlabMeshes: null,
                curves: centerLineOut != null ? new Curve[] { centerLineOut } : null,
                rawIntersectionCurves: centerLineOut != null ? new Curve[] { centerLineOut } : null,
                unjoinedCurves: null,
                startContours: startContours,
                endContours: endContours,
                intersectionTimeMs: 0,
                joiningTimeMs: 0,
                segmentCount: cleanPoints.Count - 1,
                curveCount: 1,
                fittedRadius: 0.0,
                thetaWalkPoints: primaryRemappedPoints,
                thetaWalkPointChains: finalCenterLines,
                thetaWalkTimeTicks: ticks,
                warnings: warnings);
        }

        /// <summary>
        /// Angle of a point around the axis in the (axisX, axisY) frame, as Math.Atan2 returns it;
        /// the point's height along the axis is removed first.
        /// </summary>
        private static double GetAngleAtPoint(Point3d pt, Point3d axisBase, Vector3d axisDir, Vector3d axisX, Vector3d axisY)
        {
            Vector3d diff = pt - axisBase;
            double dot = Vector3d.Multiply(diff, axisDir);
            var radial = diff - (axisDir * dot);
            double x = Vector3d.Multiply(radial, axisX);
            double y = Vector3d.Multiply(radial, axisY);
            return Math.Atan2(y, x);
        }

        /// <summary>
        /// Debug only: samples the field at 129 evenly spaced normalized heights to log its range
        /// and its largest jump between neighbours, plus a set of fixed probes.
        /// </summary>
        private static void LogFieldDiagnostics(FdmLayerHeightField field, double effectiveLayers)
        {
            if (!GlobalDebugger.IsEnabled || field == null)
                return;

            const int samples = 128;
            double hMin = double.MaxValue;
            double hMax = double.MinValue;
            double maxStep = 0.0;
            int maxStepIndex = 0;
            double previous = field.Evaluate(0.0);
            for (int i = 0; i <= samples; i++)
            {
                double u = i / (double)samples;
                double h = field.Evaluate(u);
                hMin = Math.Min(hMin, h);
                hMax = Math.Max(hMax, h);
                if (i > 0)
                {
                    double delta = Math.Abs(h - previous);
                    if (delta > maxStep)
                    {
                        maxStep = delta;
                        maxStepIndex = i;
                    }
                }
                previous = h;
            }

            // Probes are packed toward the top, where the spiral solver checks for instability.
            var probes = new[] { 0.0, 0.25, 0.5, 0.75, 0.85, 0.9, 0.925, 0.95, 0.975, 0.99, 1.0 };
            string probeText = string.Join(" ", probes.Select(u => $"{u:F3}:{field.Evaluate(u):F4}"));
            GlobalDebugger.LogLimited(
                "vase-math-field-profile",
                $"[vase-math][field] effectiveLayers={effectiveLayers:F6}, range=[{hMin:F4},{hMax:F4}], " +
                $"maxStep={maxStep:F5}@u={maxStepIndex / (double)samples:F4}, probes={probeText}",
                limit: 40);
        }

        /// <summary>
        /// Debug only: converts each point to height, angle and radius about the axis. It logs the
        /// spans, the largest segment and step sizes, the number of downward steps, the steps
        /// turning against the net direction, the points near the axis, and the six longest
        /// segments.
        /// </summary>
        private static void LogPointChainDiagnostics(
            string stage,
            IReadOnlyList<Point3d> points,
            Point3d axisBase,
            Vector3d axisDir,
            Vector3d axisX,
            Vector3d axisY,
            double usableSpan,
            double tolerance)
        {
            if (!GlobalDebugger.IsEnabled || points == null || points.Count < 2)
                return;

            var segments = new List<(int Index, double Distance, double Dz, double Dr, double Dangle, double Z, double R)>(points.Count - 1);
            double minZ = double.MaxValue;
            double maxZ = double.MinValue;
            double minR = double.MaxValue;
            double maxR = double.MinValue;
            double maxSegment = 0.0;
            double maxDz = 0.0;
            double maxDr = 0.0;
            int descending = 0;
            int reversals = 0;
            int nearAxis = 0;
            // A point counts as near the axis within ten times the tolerance, and never less than
            // 1e-4.
            double axisNearTolerance = Math.Max(tolerance * 10.0, 1e-4);

            GetAxisPolar(points[0], axisBase, axisDir, axisX, axisY, out double prevZ, out double prevAngle, out double prevR);
            minZ = maxZ = prevZ;
            minR = maxR = prevR;
            if (prevR <= axisNearTolerance) nearAxis++;
            double angularTravel = 0.0;
            var segmentAngleDelta = new double[points.Count - 1];

            for (int i = 1; i < points.Count; i++)
            {
                GetAxisPolar(points[i], axisBase, axisDir, axisX, axisY, out double z, out double angle, out double r);
                double distance = points[i].DistanceTo(points[i - 1]);
                double dz = z - prevZ;
                double dr = r - prevR;
                double dangle = NormalizeAngleDelta(angle - prevAngle);

                minZ = Math.Min(minZ, z);
                maxZ = Math.Max(maxZ, z);
                minR = Math.Min(minR, r);
                maxR = Math.Max(maxR, r);
                maxSegment = Math.Max(maxSegment, distance);
                maxDz = Math.Max(maxDz, Math.Abs(dz));
                maxDr = Math.Max(maxDr, Math.Abs(dr));
                // A step counts as descending only when it drops by more than the tolerance, with
                // a floor of 1e-7.
                if (dz < -Math.Max(tolerance, 1e-7)) descending++;
                if (r <= axisNearTolerance) nearAxis++;
                // Net signed rotation skips steps that touch the near-axis zone, where angles are
                // unreliable; its sign sets the expected turning direction.
                if (prevR > axisNearTolerance && r > axisNearTolerance) angularTravel += dangle;
                segmentAngleDelta[i - 1] = dangle;

                segments.Add((i, distance, dz, dr, dangle, z, r));
                prevZ = z;
                prevAngle = angle;
                prevR = r;
            }

            // With zero net rotation, no reversals are counted.
            double travelSign = Math.Sign(angularTravel);
            if (travelSign != 0.0)
            {
                for (int i = 0; i < segments.Count; i++)
                {
                    // Skips segments whose end point is near the axis.
                    if (segments[i].R <= axisNearTolerance) continue;
                    double sign = Math.Sign(segmentAngleDelta[i]);
                    if (sign != 0.0 && sign != travelSign)
                        reversals++;
                }
            }

            // The six longest segments, listed in chain order.
            var worst = segments
                .OrderByDescending(s => s.Distance)
                .Take(6)
                .OrderBy(s => s.Index)
                .ToList();

            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"[vase-math][chain:{stage}] points={points.Count}, z=[{minZ:F4},{maxZ:F4}] span={(maxZ - minZ):F4}/{usableSpan:F4}, " +
                $"r=[{minR:F4},{maxR:F4}], maxSeg={maxSegment:F5}, max|dZ|={maxDz:F5}, max|dR|={maxDr:F5}, " +
                $"descending={descending}, angleReversals={reversals}, nearAxis={nearAxis}");
            foreach (var segment in worst)
            {
                sb.AppendLine($"  seg[{segment.Index - 1}->{segment.Index}] len={segment.Distance:F5} dZ={segment.Dz:F5} dR={segment.Dr:F5} dA={segment.Dangle:F5} " +
                    $"endZ={segment.Z:F5} endR={segment.R:F5}");
            }
            GlobalDebugger.LogLimited("vase-math-chain-" + stage, sb.ToString(), limit: 40, includeBacktrace: true);
        }

        /// <summary>
        /// Debug only: reports how far each point moved along the axis during pitch remapping. This
        /// needs matched indices, so a count mismatch is logged and the comparison skipped.
        /// </summary>
        private static void LogPitchRemapDiagnostics(
            FdmVasePitchMode pitchMode,
            IReadOnlyList<Point3d> input,
            IReadOnlyList<Point3d> output,
            Point3d axisBase,
            Vector3d axisDir,
            Vector3d axisX,
            Vector3d axisY,
            double tolerance)
        {
            if (!GlobalDebugger.IsEnabled || input == null || output == null || input.Count == 0)
                return;
            if (input.Count != output.Count)
            {
                GlobalDebugger.LogLimited(
                    "vase-math-pitch-count-mismatch",
                    $"[vase-math][pitch-delta] mode={pitchMode}, point-count mismatch input={input.Count}, output={output.Count}; positional comparison skipped.",
                    limit: 40);
                return;
            }

            // Moves at or below the tolerance, with a floor of 1e-6, are not counted as shifted.
            double threshold = Math.Max(tolerance, 1e-6);
            double maxShift = 0.0;
            int shifted = 0;
            var rows = new List<(int Index, double Dz, double Z, double Radius)>();
            for (int i = 0; i < input.Count; i++)
            {
                double dz = Vector3d.Multiply(output[i] - input[i], axisDir);
                double adz = Math.Abs(dz);
                maxShift = Math.Max(maxShift, adz);
                if (adz > threshold)
                    shifted++;

                GetAxisPolar(input[i], axisBase, axisDir, axisX, axisY, out double z, out _, out double r);
                rows.Add((i, dz, z, r));
            }

            var worst = rows
                .OrderByDescending(row => Math.Abs(row.Dz))
                .Take(6)
                .OrderBy(row => row.Index)
                .ToList();

            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"[vase-math][pitch-delta] mode={pitchMode}, points={input.Count}, shifted>{threshold:G3}={shifted}, max|dZ|={maxShift:F6}");
            foreach (var row in worst)
                sb.AppendLine($"  pt[{row.Index}] dZ={row.Dz:F6} sourceZ={row.Z:F6} radius={row.Radius:F6}");
            GlobalDebugger.LogLimited("vase-math-pitch-delta", sb.ToString(), limit: 40, includeBacktrace: true);
        }

        /// <summary>
        /// Places targetPointCount points (at least 2) at equal arc-length spacing, both ends
        /// included. Returns an empty list for an invalid curve or a failed division.
        /// </summary>
        private static List<Point3d> ResampleByLengthGlobal(Curve curve, int targetPointCount)
        {
            var resampledPoints = new List<Point3d>();
            if (curve == null || !curve.IsValid)
                return resampledPoints;

            int targetPoints = Math.Max(2, targetPointCount);
            // Dividing into n−1 segments with the ends included yields n parameters.
            double[] globalDivParams = curve.DivideByCount(targetPoints - 1, true);
            if (globalDivParams == null || globalDivParams.Length == 0)
                return resampledPoints;

            resampledPoints.Capacity = globalDivParams.Length;
            for (int j = 0; j < globalDivParams.Length; j++)
                resampledPoints.Add(curve.PointAt(globalDivParams[j]));
            return resampledPoints;
        }

        private static int ResolveLengthTargetPointCount(Curve curve, int fallbackCount, double samplingDistance)
        {
            int fallback = Math.Max(2, fallbackCount);
            if (curve == null || !curve.IsValid)
                return fallback;
            // The negated comparison also sends a NaN distance to the fallback.
            if (!(samplingDistance > 1e-9))
                return fallback;

            double length = curve.GetLength();
            if (!(length > 1e-9))
                return fallback;

            // One more point than segments, so the spacing never exceeds the target. Example:
            // length 1010 at distance 20 gives ceil(50.5) + 1 = 52 points.
            int required = (int)Math.Ceiling(length / samplingDistance) + 1;
            return Math.Max(2, required);
        }

        /// <summary>
        /// Wraps an angle difference into [−π, π]. C#'s % keeps the sign of the dividend, hence the
        /// two corrections. Example: 6.0 becomes about −0.283, and −6.0 about +0.283.
        /// </summary>
        private static double NormalizeAngleDelta(double delta)
        {
            double normalized = delta % (2.0 * Math.PI);
            if (normalized < -Math.PI) normalized += 2.0 * Math.PI;
            if (normalized > Math.PI) normalized -= 2.0 * Math.PI;
            return normalized;
        }
        /// <summary>
        /// z is the height along the axis, angle is measured as in GetAngleAtPoint, and radius is
        /// the distance from the axis.
        /// </summary>
        private static void GetAxisPolar(Point3d p, Point3d axisBase, Vector3d axisDir, Vector3d axisX, Vector3d axisY,
            out double z, out double angle, out double radius)
        {
            var diff = p - axisBase;
            z = Vector3d.Multiply(diff, axisDir);
            var radial = diff - (axisDir * z);
            double x = Vector3d.Multiply(radial, axisX);
            double y = Vector3d.Multiply(radial, axisY);
            angle = Math.Atan2(y, x);
            radius = Math.Sqrt(x * x + y * y);
        }

        /// <summary>
        /// Evens out the pitch within each turn. The chain is cut where its unwrapped angle crosses
        /// a multiple of 2π, and inside each piece heights are re-interpolated linearly by 3D arc
        /// length between the piece's first and last points. Each input index yields exactly one
        /// output point, moved only along the axis.
        /// </summary>
        private static List<Point3d> RemapPointsToConstantPitchPerLayer(
            List<Point3d> inputPoints,
            Point3d axisBase,
            Vector3d axisDir,
            Vector3d axisX,
            Vector3d axisY)
        {
            var outputPoints = new List<Point3d>();
            if (inputPoints == null || inputPoints.Count == 0) return outputPoints;
            if (inputPoints.Count < 2)
            {
                outputPoints.AddRange(inputPoints);
                return outputPoints;
            }

            int n = inputPoints.Count;
            var continuousAngles = new double[n];
            var profileH = new double[n];
            var inputRadii = new double[n];

            GetAxisPolar(inputPoints[0], axisBase, axisDir, axisX, axisY, out double prevZ, out double prevAngle, out double prevR);

            continuousAngles[0] = prevAngle;
            profileH[0] = prevZ;
            inputRadii[0] = prevR;

            for (int i = 1; i < n; i++)
            {
                double z, angle, r;
                GetAxisPolar(inputPoints[i], axisBase, axisDir, axisX, axisY, out z, out angle, out r);

                // Summing the shortest angle steps gives an unwrapped angle that keeps growing
                // past ±π. This holds only while consecutive points are less than half a turn
                // apart.
                double angleDelta = NormalizeAngleDelta(angle - prevAngle);
                
                continuousAngles[i] = continuousAngles[i - 1] + angleDelta;
                profileH[i] = z;
                inputRadii[i] = r;

                prevAngle = angle;
            }

            double totalRotation = continuousAngles[n - 1] - continuousAngles[0];
            double currentTargetAngle = continuousAngles[0];
            int currentSegmentStart = 0;
            // Turning direction comes from the net rotation; zero net rotation counts as positive.
            double dir = totalRotation >= 0 ? 1.0 : -1.0;

            // The first turn boundary is the next multiple of 2π beyond the start angle in the
            // turning direction. Example: a start of 1.0 rad turning positive gives 2π, and a
            // start of −1.0 turning negative gives −2π.
            double currentTurnBoundary;
            if (dir > 0)
                currentTurnBoundary = (Math.Floor(currentTargetAngle / (2.0 * Math.PI)) + 1.0) * 2.0 * Math.PI;
            else
                currentTurnBoundary = (Math.Ceiling(currentTargetAngle / (2.0 * Math.PI)) - 1.0) * 2.0 * Math.PI;

            for (int i = 1; i < n; i++)
            {
                bool isLast = (i == n - 1);
                // A piece ends at the first point on or past the boundary, or at the last point,
                // so the tail is always written.
                bool isBoundaryCrossed = dir > 0 ? (continuousAngles[i] >= currentTurnBoundary) : (continuousAngles[i] <= currentTurnBoundary);
                
                if (isBoundaryCrossed || isLast)
                {
                    int currentSegmentEnd = i;

                    double hStart = profileH[currentSegmentStart];
                    double hEnd = profileH[currentSegmentEnd];

                    // Cumulative 3D chord lengths within the piece, starting at 0 on its first
                    // point.
                    var arcLenParams = new double[currentSegmentEnd - currentSegmentStart + 1];
                    arcLenParams[0] = 0.0;
                    double segmentArcLen = 0.0;

                    for (int j = currentSegmentStart + 1; j <= currentSegmentEnd; j++)
                    {
                        double dx = inputPoints[j].X - inputPoints[j - 1].X;
                        double dy = inputPoints[j].Y - inputPoints[j - 1].Y;
                        double dz = inputPoints[j].Z - inputPoints[j - 1].Z;
                        double dist = Math.Sqrt(dx * dx + dy * dy + dz * dz);
                        segmentArcLen += dist;
                        arcLenParams[j - currentSegmentStart] = segmentArcLen;
                    }

                    for (int j = currentSegmentStart; j <= currentSegmentEnd; j++)
                    {
                        // A piece's first point was already written as the previous piece's last
                        // point, so only the very first piece writes its own.
                        if (j == currentSegmentStart && outputPoints.Count > 0)
                            continue;

                        double t = segmentArcLen > 1e-12 ? arcLenParams[j - currentSegmentStart] / segmentArcLen : 0.0;

                        // t is 0 and 1 at the piece ends, so piece endpoints keep their own
                        // heights. A zero-length piece uses t = 0, which puts all its points at
                        // hStart.
                        double targetProfileH = hStart + (hEnd - hStart) * t;

                        double inputHeight = profileH[j];
                        double deltaHeight = targetProfileH - inputHeight;

                        // Only the axial coordinate changes; the point's position around the axis
                        // stays as it was.
                        var p = inputPoints[j] + (axisDir * deltaHeight);
                        outputPoints.Add(p);
                    }

                    currentSegmentStart = currentSegmentEnd;

                    // Moves the boundary on by one turn, skipping further turns when a single step
                    // jumped over several.
                    if (dir > 0)
                    {
                        currentTurnBoundary += 2.0 * Math.PI;
                        while (continuousAngles[i] >= currentTurnBoundary && !isLast)
                            currentTurnBoundary += 2.0 * Math.PI;
                    }
                    else
                    {
                        currentTurnBoundary -= 2.0 * Math.PI;
                        while (continuousAngles[i] <= currentTurnBoundary && !isLast)
                            currentTurnBoundary -= 2.0 * Math.PI;
                    }
                }
            }

            return outputPoints;
        }

        /// <summary>
        /// Gives the whole chain one constant climb per unit of horizontal travel. Each point's
        /// height is interpolated linearly between the first and last heights according to its
        /// share of the XY path length.
        /// </summary>
        private static List<Point3d> RemapPointsToConstantPitchGlobal(
            List<Point3d> inputPoints,
            Point3d axisBase,
            Vector3d axisDir)
        {
            var outputPoints = new List<Point3d>();
            if (inputPoints == null || inputPoints.Count == 0) return outputPoints;
            if (inputPoints.Count == 1)
            {
                outputPoints.Add(inputPoints[0]);
                return outputPoints;
            }

            double zStart = Vector3d.Multiply(inputPoints[0] - axisBase, axisDir);
            double zEnd = Vector3d.Multiply(inputPoints[inputPoints.Count - 1] - axisBase, axisDir);

            var arcLen = new double[inputPoints.Count];
            arcLen[0] = 0.0;
            double totalHorizontalLength = 0.0;

            for (int i = 1; i < inputPoints.Count; i++)
            {
                var delta = inputPoints[i] - inputPoints[i - 1];
                // Only world X and Y count, so a purely vertical step adds no length and both of
                // its points get the same target height.
                double xyDist = Math.Sqrt(delta.X * delta.X + delta.Y * delta.Y);
                totalHorizontalLength += xyDist;
                arcLen[i] = totalHorizontalLength;
            }

            // A chain with no horizontal travel is returned unchanged.
            if (totalHorizontalLength <= 1e-12)
            {
                outputPoints.AddRange(inputPoints);
                return outputPoints;
            }

            // Example: with 1000 of total horizontal length, a point 250 along the path gets
            // zStart + 0.25 × (zEnd − zStart).
            for (int i = 0; i < inputPoints.Count; i++)
            {
                double t = arcLen[i] / totalHorizontalLength;
                double targetZ = zStart + (zEnd - zStart) * t;

                var diffToAxis = inputPoints[i] - axisBase;
                double inputZ = Vector3d.Multiply(diffToAxis, axisDir);
                double deltaZ = targetZ - inputZ;

                var p = inputPoints[i] + (axisDir * deltaZ);
                outputPoints.Add(p);
            }

            return outputPoints;
        }

        #region Nested type: CumulativeIntegral

        // Cumulative integral of 1 / h(u) over [0,1].
        //
        // Nodes are refined adaptively where a step is large compared with the
        // local layer height or where the weight 1 / h bends, and the integral is
        // accumulated with the trapezoid rule between neighbouring nodes.
        private sealed class CumulativeIntegral
        {
            /// <summary>
            /// Node positions in normalized height, ascending from 0 to 1.
            /// </summary>
            private readonly double[] _u;
            /// <summary>
            /// G at each node; _g[0] is 0 and the values rise because every weight is positive.
            /// </summary>
            private readonly double[] _g;
            /// <summary>
            /// Depth cap: the narrowest possible interval is 2^-20 of the span.
            /// </summary>
            private const int MaxDepth = 20;
            /// <summary>
            /// Once this many nodes exist, each remaining interval is taken whole without
            /// splitting.
            /// </summary>
            private const int MaxSamples = 100000;

            /// <summary>
            /// physicalSpan turns normalized intervals into model units for the refinement test.
            /// Example: span 100 with a constant h of 0.2 keeps splitting while an interval exceeds
            /// 0.05 units, stopping at depth 11 with 2048 equal intervals and 2049 nodes.
            /// </summary>
            public CumulativeIntegral(FdmLayerHeightField field, double physicalSpan)
            {
                var nodes = new List<double> { 0.0 };
                // Split appends each interval's right end only after its left half is finished, so
                // nodes come out sorted after the initial 0.
                Split(0.0, 1.0, 0);

                _u = nodes.ToArray();
                _g = new double[_u.Length];
                double total = 0.0;
                MinPhysicalStep = double.MaxValue;
                MaxPhysicalStep = 0.0;

                void Split(double u0, double u1, int depth)
                {
                    // At the cap the right end is still appended, so the nodes still reach 1.0.
                    if (nodes.Count >= MaxSamples)
                    {
                        nodes.Add(u1);
                        return;
                    }

                    double mid = 0.5 * (u0 + u1);
                    // Heights are floored at 1e-9 so that the weights stay finite.
                    double h0 = Math.Max(1e-9, field.Evaluate(u0));
                    double hm = Math.Max(1e-9, field.Evaluate(mid));
                    double h1 = Math.Max(1e-9, field.Evaluate(u1));
                    double scale = Math.Min(h0, Math.Min(hm, h1));
                    double physicalStep = (u1 - u0) * physicalSpan;
                    double weight0 = 1.0 / h0;
                    double weightMid = 1.0 / hm;
                    double weight1 = 1.0 / h1;
                    // How far the mid weight departs from the straight-line average; a large value
                    // means the trapezoid rule would be poor over this interval.
                    double curvature = Math.Abs(weightMid - 0.5 * (weight0 + weight1));
                    double weightScale = Math.Max(weightMid, Math.Max(weight0, weight1));
                    // Splits when the interval is longer than a quarter of the smallest of the
                    // three layer heights, or the weight bends by more than 0.5% of its largest
                    // value, unless depth 20 is reached.
                    bool refine = depth < MaxDepth &&
                                  (physicalStep > scale * 0.25 || curvature > weightScale * 0.005);
                    if (refine)
                    {
                        Split(u0, mid, depth + 1);
                        Split(mid, u1, depth + 1);
                        return;
                    }

                    nodes.Add(u1);
                }

                // Trapezoid sums of the weight between neighbouring nodes give the running G; the
                // smallest and largest intervals in model units are kept for logging.
                for (int i = 1; i < _u.Length; i++)
                {
                    double du = _u[i] - _u[i - 1];
                    double weightStart = 1.0 / Math.Max(1e-9, field.Evaluate(_u[i - 1]));
                    double weightEnd = 1.0 / Math.Max(1e-9, field.Evaluate(_u[i]));
                    total += 0.5 * (weightStart + weightEnd) * du;
                    _g[i] = total;

                    double physicalStep = du * physicalSpan;
                    MinPhysicalStep = Math.Min(MinPhysicalStep, physicalStep);
                    MaxPhysicalStep = Math.Max(MaxPhysicalStep, physicalStep);
                }

                // Reset when no interval was measured.
                if (MinPhysicalStep == double.MaxValue) MinPhysicalStep = 0.0;
            }

            /// <summary>
            /// G(1), the integral over the whole normalized height.
            /// </summary>
            public double Total => _g[_g.Length - 1];
            public int SampleCount => _u.Length;
            public double MinPhysicalStep { get; }
            public double MaxPhysicalStep { get; }

            // Evaluate G(u) = integral_0^u 1 / h(s) ds.
            public double Evaluate(double u)
            {
                if (u <= 0.0) return 0.0;
                if (u >= 1.0) return Total;

                // An exact node hit returns the stored value. Otherwise the bitwise complement of
                // the result is the first larger node, and G is interpolated linearly between it
                // and its predecessor.
                int idx = Array.BinarySearch(_u, u);
                if (idx >= 0) return _g[idx];

                int next = ~idx;
                int prev = next - 1;
                double span = _u[next] - _u[prev];
                double t = (u - _u[prev]) / span;
                return _g[prev] * (1.0 - t) + _g[next] * t;
            }

            // Invert a normalized layer target, never returning less than lowerBound.
            public double Invert(double target, double lowerBound)
            {
                // A target at or below zero returns the lower bound (at least 0), and one at or
                // above Total returns 1 whatever the bound.
                if (target <= 0.0) return Math.Max(0.0, lowerBound);
                if (target >= Total) return 1.0;

                // The binary search on G works because G is increasing; between nodes u is
                // interpolated linearly, which inverts the piecewise-linear Evaluate exactly.
                // Example: u = [0, 0.5, 1], G = [0, 1, 3] and target 2 give t = 0.5 and u = 0.75.
                int idx = Array.BinarySearch(_g, target);
                if (idx >= 0) return Math.Max(lowerBound, _u[idx]);

                int next = ~idx;
                int prev = next - 1;
                double span = _g[next] - _g[prev];
                // A zero-width G interval falls back to the lower node.
                double t = span > 1e-16 ? (target - _g[prev]) / span : 0.0;
                double u = _u[prev] * (1.0 - t) + _u[next] * t;
                // The result is clamped to [lowerBound, 1].
                return Math.Max(lowerBound, Math.Min(1.0, u));
            }
        }
        #endregion
    }
}
