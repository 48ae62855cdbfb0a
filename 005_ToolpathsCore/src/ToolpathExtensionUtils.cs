/*
 * Lengthens toolpath curves so a cut starts before and runs past its nominal ends, returning one
 * entry per input in the same order. For each toolpath, the lengths come from merging the caller's
 * defaults with the toolpath and operation parameters. Open curves get arc extensions at each end,
 * while closed loops are cut open at their seam and given overlap taken from the loop itself. Null
 * entries and paths without a curve pass through untouched, and each extended curve is set on a
 * duplicate of its ToolpathData.
 */
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using Toolpaths.Core.Goo;

namespace Toolpaths.Core
{
    public static class ToolpathExtensionUtils
    {
        /// <summary>
        /// Largest gap, in model units, that Curve.JoinCurves may close when joining the lead-in,
        /// body and overrun pieces of a closed loop.
        /// </summary>
        private const double JoinTolerance = 0.1;
        /// <summary>
        /// Fraction of the domain span trimmed from each end of a closed loop's body so the body
        /// becomes an open curve that can take pieces at both ends.
        /// </summary>
        private const double ParamEpsilonFactor = 1e-6;

        /// <summary>
        /// Applies ExtendAtStart and ExtendAtEnd extensions to a list of toolpaths.
        /// </summary>
        /// <returns>A list of extended ToolpathGoo objects.</returns>
        public static List<ToolpathGoo> ApplyToolpathExtensions(
            IEnumerable<ToolpathGoo> toolpaths,
            Dictionary<string, object> operationParameters,
            double defaultExtendAtStart,
            double defaultExtendAtEnd)
        {
            var result = new List<ToolpathGoo>();
            if (toolpaths == null) return result;

            int index = 0;
            foreach (var goo in toolpaths)
            {
                if (goo?.Value == null)
                {
                    GlobalDebugger.Log($"ApplyToolpathExtensions: Toolpath at index {index} is null. Skipping.", isError: false);
                    // The null entry itself is added so the output keeps one slot per input and
                    // positions stay aligned.
                    result.Add(goo);
                    index++;
                    continue;
                }

                var td = goo.Value;
                Curve originalCurve = td.PathGeometry;

                GlobalDebugger.Log($"--- Processing Toolpath Index: {index} ---", isError: false);
                GlobalDebugger.Log($"Original Curve IsClosed: {originalCurve?.IsClosed ?? false}", isError: false);
                GlobalDebugger.Log($"Original Curve Length: {originalCurve?.GetLength():F3}", isError: false);
                GlobalDebugger.Log($"Original Curve Domain: {originalCurve?.Domain}", isError: false);

                if (originalCurve == null)
                {
                    GlobalDebugger.Log("Toolpath curve is null; skipping extension.", isError: false);
                    result.Add(goo);
                    index++;
                    continue;
                }

                var defaults = new Dictionary<string, object>(StringComparer.InvariantCultureIgnoreCase)
                {
                    { "ExtendAtStart", defaultExtendAtStart },
                    { "ExtendAtEnd", defaultExtendAtEnd }
                };

                var combinedParams = BuilderUtils.MergeParameters(defaults, td.Parameters, operationParameters);
                // The fallback of 0 leaves that end unextended; extension only happens when at
                // least one length is positive.
                double extendAtStart = BuilderUtils.GetValue<double>(combinedParams, "ExtendAtStart", 0.0);
                double extendAtEnd = BuilderUtils.GetValue<double>(combinedParams, "ExtendAtEnd", 0.0);

                GlobalDebugger.Log($"ExtendAtStart: {extendAtStart:F3}, ExtendAtEnd: {extendAtEnd:F3}", isError: false);

                Curve workingCurve = originalCurve.DuplicateCurve();

                if (extendAtStart > 0.0 || extendAtEnd > 0.0)
                {
                    Curve curveForExtension = originalCurve.DuplicateCurve();

                    // A closed curve has no free ends to extend, so overlap is built from its own
                    // geometry: the path enters the loop early by ExtendAtStart and runs past its
                    // seam by ExtendAtEnd.
                    if (originalCurve.IsClosed)
                    {
                        GlobalDebugger.Log("Curve is closed. Applying closed-curve extension logic.", isError: false);

                        double totalLength = curveForExtension.GetLength();
                        // Each length is clamped to 0..loop length, so each end adds at most one
                        // extra lap. For example, a 100-long loop with 5 at the start and 10 at
                        // the end gives an open path about 115 long.
                        double targetExtendStart = Math.Min(Math.Max(extendAtStart, 0.0), totalLength);
                        double targetExtendEnd = Math.Min(Math.Max(extendAtEnd, 0.0), totalLength);

                        var curveNormalized = curveForExtension.DuplicateCurve();
                        totalLength = curveNormalized.GetLength();

                        double newDomainStart;
                        // The parameter at arc length ExtendAtEnd from the seam marks where the
                        // overrun stops (length 10 in the example); if it can't be found, the
                        // domain start is used.
                        if (!curveNormalized.LengthParameter(targetExtendEnd, out newDomainStart))
                        {
                            newDomainStart = curveNormalized.Domain.Min;
                        }

                        double newDomainEnd;
                        // The parameter at loop length minus ExtendAtStart (95 in the example)
                        // marks where the lead-in begins, so the lead-in is the last 5 units
                        // before the seam.
                        if (!curveNormalized.LengthParameter(Math.Max(totalLength - targetExtendStart, 0.0), out newDomainEnd))
                        {
                            newDomainEnd = curveNormalized.Domain.Max;
                        }

                        Curve startPiece = null;
                        if (targetExtendStart > 0.0)
                        {
                            // The loop's tail, from newDomainEnd up to the seam, becomes the
                            // lead-in; its final direction is settled by the orientation check
                            // below.
                            Curve tempTrim = curveNormalized.Trim(newDomainEnd, curveNormalized.Domain.Max);
                            if (tempTrim != null)
                            {
                                tempTrim.Reverse();
                                startPiece = tempTrim;
                            }
                            GlobalDebugger.Log(startPiece == null ? "Failed to build start piece." : $"Start piece len: {startPiece.GetLength():F3}", isError: false);
                        }

                        Curve endPiece = null;
                        if (targetExtendEnd > 0.0)
                        {
                            // The loop's head, from the seam to newDomainStart, becomes the
                            // overrun that retraces the start of the path after the body ends.
                            Curve tempTrim = curveNormalized.Trim(curveNormalized.Domain.Min, newDomainStart);
                            if (tempTrim != null) endPiece = tempTrim;
                            GlobalDebugger.Log(endPiece == null ? "Failed to build end piece." : $"End piece len: {endPiece.GetLength():F3}", isError: false);
                        }

                        double domInt0 = curveNormalized.Domain.Min;
                        double domInt1 = curveNormalized.Domain.Max;
                        double epsInt = (domInt1 - domInt0) * ParamEpsilonFactor;
                        // Trimming a sliver off each end opens the loop at its seam, so the pieces
                        // can attach at the body's start and end points.
                        Curve trimmedB = curveNormalized.Trim(domInt0 + epsInt, domInt1 - epsInt);
                        Curve bodyPiece = trimmedB ?? curveNormalized.DuplicateCurve();
                        // If the trim failed or the result still counts as closed, a larger sliver
                        // (1e-5 of the span) is tried; failing that, the closed duplicate is used
                        // as the body.
                        if (bodyPiece.IsClosed)
                        {
                            epsInt = (domInt1 - domInt0) * 1e-5;
                            bodyPiece = curveNormalized.Trim(domInt0 + epsInt, domInt1 - epsInt) ?? curveNormalized.DuplicateCurve();
                        }

                        // Whatever the earlier reversal did, the lead-in is flipped if needed so
                        // that its end is the point nearer the body's start, keeping start, body
                        // and end head-to-tail.
                        if (startPiece != null)
                        {
                            double distEndToBodyStart = startPiece.PointAtEnd.DistanceTo(bodyPiece.PointAtStart);
                            double distStartToBodyStart = startPiece.PointAtStart.DistanceTo(bodyPiece.PointAtStart);
                            if (distStartToBodyStart < distEndToBodyStart)
                                startPiece.Reverse();
                        }

                        // Likewise, the overrun is flipped so that its start is the point nearer
                        // the body's end.
                        if (endPiece != null)
                        {
                            double distStartToBodyEnd = endPiece.PointAtStart.DistanceTo(bodyPiece.PointAtEnd);
                            double distEndToBodyEnd = endPiece.PointAtEnd.DistanceTo(bodyPiece.PointAtEnd);
                            if (distEndToBodyEnd < distStartToBodyEnd)
                                endPiece.Reverse();
                        }

                        double gapStart = startPiece != null ? startPiece.PointAtEnd.DistanceTo(bodyPiece.PointAtStart) : -1.0;
                        double gapEnd = endPiece != null ? bodyPiece.PointAtEnd.DistanceTo(endPiece.PointAtStart) : -1.0;
                        GlobalDebugger.Log($"Gaps before join (after simple flips): start+body={gapStart:F6}, body+end={gapEnd:F6}", isError: false);

                        var pieces = new List<Curve>();
                        if (startPiece != null) pieces.Add(startPiece);
                        pieces.Add(bodyPiece);
                        if (endPiece != null) pieces.Add(endPiece);

                        var joined = Curve.JoinCurves(pieces, JoinTolerance);
                        // The join is accepted only when it yields a single open curve; several
                        // curves, or one that closed up again, means the loop did not open into
                        // one path.
                        if (joined != null && joined.Length == 1 && !joined[0].IsClosed)
                        {
                            workingCurve = joined[0];
                            GlobalDebugger.Log($"Closed+open join OK. New Working Curve Length: {workingCurve.GetLength():F3}", isError: false);
                        }
                        else
                        {
                            GlobalDebugger.Log($"Join failed (count {joined?.Length ?? 0}). Using PolyCurve fallback.", isError: false);
                            // The fallback appends the pieces in the order start, body, end, and
                            // the log reports whether the result is open.
                            var fallbackPoly = new PolyCurve();
                            foreach (var c in pieces) fallbackPoly.Append(c);
                            workingCurve = fallbackPoly;
                            GlobalDebugger.Log($"PolyCurve fallback. Open: {!workingCurve.IsClosed}, Length: {workingCurve.GetLength():F3}", isError: false);
                        }
                    }
                    else
                    {
                        // Open curves use arc-style Extend. The end extension is applied to the
                        // already start-extended curve, and a failed extension leaves that end as
                        // it was.
                        if (extendAtStart > 0.0)
                        {
                            GlobalDebugger.Log($"Extending at Start by {extendAtStart:F3}", isError: false);
                            var extendedCurveStart = curveForExtension.Extend(CurveEnd.Start, extendAtStart, CurveExtensionStyle.Arc);
                            if (extendedCurveStart != null)
                            {
                                curveForExtension = extendedCurveStart;
                                GlobalDebugger.Log($"Extension at Start successful. New Working Curve Length: {curveForExtension.GetLength():F3}", isError: false);
                            }
                            else GlobalDebugger.Log("Extension at Start failed.", isError: false);
                        }
                        if (extendAtEnd > 0.0)
                        {
                            GlobalDebugger.Log($"Extending at End by {extendAtEnd:F3}", isError: false);
                            var extendedCurveEnd = curveForExtension.Extend(CurveEnd.End, extendAtEnd, CurveExtensionStyle.Arc);
                            if (extendedCurveEnd != null)
                            {
                                curveForExtension = extendedCurveEnd;
                                GlobalDebugger.Log($"Extension at End successful. New Working Curve Length: {curveForExtension.GetLength():F3}", isError: false);
                            }
                            else GlobalDebugger.Log("Extension at End failed.", isError: false);
                        }

                        workingCurve = curveForExtension;
                    }
                }

                Curve finalCurveForNewToolpath = workingCurve;

                GlobalDebugger.Log($"Final Curve IsClosed: {finalCurveForNewToolpath.IsClosed}", isError: false);
                GlobalDebugger.Log($"Final Curve Length: {finalCurveForNewToolpath.GetLength():F3}", isError: false);
                // Exceptions from reading the end points are swallowed so that this diagnostic
                // logging cannot stop the toolpath from being added.
                try
                {
                    GlobalDebugger.Log($"Final Curve Start Point: {finalCurveForNewToolpath.PointAtStart}", isError: false);
                    GlobalDebugger.Log($"Final Curve End Point: {finalCurveForNewToolpath.PointAtEnd}", isError: false);
                }
                catch { }

                GlobalDebugger.Log("--- End Processing Toolpath ---", isError: false);

                // The new curve is set on the object returned by Duplicate rather than on td.
                ToolpathData newTd = td.Duplicate();
                newTd.PathGeometry = finalCurveForNewToolpath;

                result.Add(new ToolpathGoo(newTd));
                index++;
            }

            return result;
        }
    }
}
