/*
 * Turns user-supplied number lists into per-segment value arrays for a toolpath polyline and
 * stores them as named channels on ToolpathData. Values are first spread over the polyline's
 * vertices by a chosen strategy, and then each segment takes the value at its start vertex. The
 * Safe variant reports problems into warning and error lists and returns null instead of throwing.
 * Masks are resolved the same way into per-vertex or per-segment arrays, a baseline comes from an
 * existing channel or a scalar parameter, and BlendSegmentArrays moves each baseline value toward
 * the target by the mask. No state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using Toolpaths.Core.Goo;

namespace Toolpaths.Core
{
    /// <summary>
    /// Utilities for mapping scalar lists onto toolpath polylines and storing per-segment channels.
    /// </summary>
    public static class ModulatorUtils
    {
        /// <summary>
        /// The explicit numbers keep each member's integer value fixed even if the members are
        /// reordered.
        /// </summary>
        public enum VertexMappingStrategy
        {
            Constant = 0,
            OneToOne = 1,
            Wrap = 2,
            RepeatLast = 3,
            NormalizedStepped = 4,
            NormalizedInterpolated = 5
        }

        /// <summary>
        /// Gets the number of segments in a curve (assumes it's a polyline).
        /// </summary>
        public static int GetSegmentCount(Curve curve)
        {
            if (curve == null) throw new ArgumentNullException(nameof(curve));
            // Curves that are not polylines report 0 segments rather than throwing; only a null
            // curve throws.
            if (curve.TryGetPolyline(out var pl)) return pl.SegmentCount;
            return 0;
        }

        /// <summary>
        /// Maps a list of scalar values onto the vertices of a polyline using the specified strategy.
        /// Returns a per-vertex array. Toolpath channels are per-segment; call VertexValuesToSegmentArray afterwards.
        /// </summary>
        public static List<double> MapValuesToVertices(IList<double> values, Polyline polyline, VertexMappingStrategy strategy)
        {
            // Null or empty values give one zero per vertex for every strategy, so OneToOne does
            // not throw in this case.
            if (values == null || values.Count == 0)
                return Enumerable.Repeat(0.0, polyline.Count).ToList();

            int vCount = polyline.Count;
            int vlen = values.Count;

            switch (strategy)
            {
                case VertexMappingStrategy.Constant:
                    return Enumerable.Repeat(values[0], vCount).ToList();

                case VertexMappingStrategy.OneToOne:
                    if (vlen != vCount)
                        throw new ArgumentException($"OneToOne strategy requires values count ({vlen}) to match polyline vertex count ({vCount}).");
                    // The values are copied into a new list, so later changes to the input do not
                    // affect the result.
                    return new List<double>(values);

                case VertexMappingStrategy.Wrap:
                    {
                        var outList = new List<double>(vCount);
                        // Cycles through the values: 2 values over 5 vertices give v0, v1, v0, v1,
                        // v0, and values beyond the vertex count are never read.
                        for (int i = 0; i < vCount; i++)
                            outList.Add(values[i % vlen]);
                        return outList;
                    }

                case VertexMappingStrategy.RepeatLast:
                    {
                        var outList = new List<double>(vCount);
                        // Pads with the last value: 2 values over 4 vertices give v0, v1, v1, v1.
                        for (int i = 0; i < vCount; i++)
                            outList.Add(values[Math.Min(i, vlen - 1)]);
                        return outList;
                    }

                case VertexMappingStrategy.NormalizedStepped:
                    {
                        var outList = new List<double>(vCount);
                        if (vlen == 1)
                        {
                            for (int i = 0; i < vCount; i++) outList.Add(values[0]);
                            return outList;
                        }
                        if (vCount == 0) return outList;
                        for (int i = 0; i < vCount; i++)
                        {
                            // Gives the vertex position as a 0–1 fraction; a single vertex maps to
                            // the first value.
                            double t = vCount == 1 ? 0.0 : (double)i / (double)(vCount - 1);
                            // Math.Round defaults to round-half-to-even, which decides the ties.
                            // Example: 5 vertices and 3 values give positions 0, 0.5, 1, 1.5 and
                            // 2, which round to indices 0, 0, 1, 2, 2.
                            int srcIdx = (int)Math.Round(t * (vlen - 1));
                            outList.Add(values[srcIdx]);
                        }
                        return outList;
                    }

                case VertexMappingStrategy.NormalizedInterpolated:
                    {
                        var outList = new List<double>(vCount);
                        if (vlen == 1)
                        {
                            for (int i = 0; i < vCount; i++) outList.Add(values[0]);
                            return outList;
                        }
                        if (vCount == 0) return outList;
                        for (int i = 0; i < vCount; i++)
                        {
                            double t = vCount == 1 ? 0.0 : (double)i / (double)(vCount - 1);
                            double pos = t * (vlen - 1);
                            int i0 = (int)Math.Floor(pos);
                            int i1 = Math.Min((int)Math.Ceiling(pos), vlen - 1);
                            double frac = pos - i0;
                            // A linear blend of the two neighbouring values. With 5 vertices and 3
                            // values the result is v0, (v0+v1)/2, v1, (v1+v2)/2, v2, so both end
                            // values are hit exactly.
                            double v = values[i0] * (1.0 - frac) + values[i1] * frac;
                            outList.Add(v);
                        }
                        return outList;
                    }

                default:
                    throw new ArgumentOutOfRangeException(nameof(strategy), strategy, null);
            }
        }

        /// <summary>
        /// Converts a per-vertex values array into a per-segment channel array using start-vertex sampling.
        /// </summary>
        public static double[] VertexValuesToSegmentArray(IList<double> perVertex, Polyline polyline)
        {
            if (perVertex == null) throw new ArgumentNullException(nameof(perVertex));
            int segCount = polyline.SegmentCount;
            var arr = new double[segCount];
            // Each segment i takes vertex i's value, so the last vertex value is unused, and
            // perVertex must hold at least SegmentCount entries or indexing throws.
            for (int i = 0; i < segCount; i++) arr[i] = perVertex[i]; // start-of-segment sampling
            return arr;
        }

        /// <summary>
        /// Convenience that maps values to vertices then to a per-segment array.
        /// </summary>
        public static double[] MapValuesToSegments(IList<double> values, Polyline polyline, VertexMappingStrategy strategy)
        {
            var perVertex = MapValuesToVertices(values, polyline, strategy);
            return VertexValuesToSegmentArray(perVertex, polyline);
        }

        /// <summary>
        /// Maps values to segments with comprehensive error handling and validation.
        /// </summary>
        public static double[] MapValuesToSegmentsSafe(IList<double> values, Polyline polyline, VertexMappingStrategy strategy,
            IList<string> warnings, IList<string> errors)
        {
            // Handle null/empty values
            if (values == null || values.Count == 0)
            {
                // A null result means the caller leaves the channel as it was; this and every
                // other report is skipped when its list is null.
                warnings?.Add("No values provided for modulator; leaving channel unchanged.");
                return null;
            }

            try
            {
                // Check strategy compatibility
                if (strategy == VertexMappingStrategy.OneToOne && values.Count != polyline.Count)
                {
                    // This is checked before mapping so that the error names the expected count
                    // instead of carrying the thrown exception text.
                    errors?.Add($"OneToOne mapping requires exactly {polyline.Count} values (vertex count), got {values.Count}.");
                    return null;
                }

                // Warn about constant strategy with multiple values
                if (strategy == VertexMappingStrategy.Constant && values.Count > 1)
                {
                    warnings?.Add($"Constant mapping uses the first value ({values[0]}) and ignores the remaining {values.Count - 1} value(s).");
                }

                // Warn if values count is significantly different from vertex count
                if ((strategy == VertexMappingStrategy.Wrap || strategy == VertexMappingStrategy.RepeatLast) && 
                    values.Count > polyline.Count)
                {
                    // This is only a warning, because Wrap and RepeatLast simply never read the
                    // extra values.
                    warnings?.Add($"Value count ({values.Count}) exceeds vertex count ({polyline.Count}); extra values will be ignored in {strategy} mapping.");
                }

                var perVertex = MapValuesToVertices(values, polyline, strategy);
                return VertexValuesToSegmentArray(perVertex, polyline);
            }
            catch (ArgumentException ex)
            {
                // This also catches the ArgumentOutOfRangeException for an unknown strategy, since
                // it derives from ArgumentException, and turns it into an error entry with a null
                // result.
                errors?.Add(ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Stores a per-segment channel in a ToolpathData. Validation of lengths is performed by the ToolpathData when used.
        /// </summary>
        public static void SetSegmentChannel(ToolpathData tp, string channel, double[] arr)
        {
            // A newly created dictionary ignores case in channel names, while an existing one
            // keeps its own comparer. Assigning replaces any array already stored under that name.
            if (tp.SegmentChannels == null)
                tp.SegmentChannels = new System.Collections.Generic.Dictionary<string, double[]>(System.StringComparer.InvariantCultureIgnoreCase);
            tp.SegmentChannels[channel] = arr;
        }

        /// <summary>
        /// Resolves a mask modulator per polyline vertex. Returns null if mask is not provided or invalid.
        /// </summary>
        public static double[] ResolveMaskPerVertex(Polyline polyline, System.Collections.Generic.IList<double> maskValues, bool maskProvided, System.Collections.Generic.IList<string> warnings)
        {
            // maskProvided separates an unconnected mask, which returns null silently, from a
            // connected but empty one, which adds a warning and returns null.
            if (!maskProvided || polyline == null)
            {
                return null;
            }

            if (maskValues == null || maskValues.Count == 0)
            {
                warnings?.Add("Mask input is empty; ignoring mask for this toolpath.");
                return null;
            }

            int vertexCount = polyline.Count;
            int segmentCount = polyline.SegmentCount;

            if (vertexCount == 0)
            {
                return null;
            }

            double[] perVertex;

            // Accepts one constant, one value per vertex, or one value per segment; any other
            // length is rejected with a warning.
            if (maskValues.Count == 1)
            {
                double constant = maskValues[0];
                perVertex = Enumerable.Repeat(constant, vertexCount).ToArray();
            }
            else if (maskValues.Count == vertexCount)
            {
                perVertex = Enumerable.Take(maskValues, vertexCount).ToArray();
            }
            else if (segmentCount > 0 && maskValues.Count == segmentCount)
            {
                // Segment values seed the vertex at each segment's start. Open example: 3 segments
                // and 4 vertices with mask a, b, c give a, b, c, c. On a closed polyline the last
                // vertex repeats the first instead, giving a, b, c, a.
                perVertex = new double[vertexCount];
                int seedCount = Math.Min(segmentCount, vertexCount);
                for (int i = 0; i < seedCount; i++)
                {
                    perVertex[i] = maskValues[i];
                }
                if (polyline.IsClosed)
                {
                    if (vertexCount > 1)
                    {
                        perVertex[vertexCount - 1] = perVertex[0];
                    }
                }
                else if (vertexCount > 0)
                {
                    perVertex[vertexCount - 1] = maskValues[segmentCount - 1];
                }
            }
            else
            {
                warnings?.Add($"Mask length ({maskValues.Count}) does not match vertex count ({vertexCount}) or segment count ({segmentCount}); mask ignored.");
                return null;
            }

            // This runs after every branch, so a constant or per-vertex mask also keeps the
            // closing vertex equal to the first.
            if (polyline.IsClosed && vertexCount > 1)
            {
                perVertex[vertexCount - 1] = perVertex[0];
            }

            return perVertex;
        }

        /// <summary>
        /// Resolves a mask input as per-segment values, ensuring it aligns with polyline segments.
        /// </summary>
        public static double[] ResolveMaskPerSegment(Polyline polyline, System.Collections.Generic.IList<double> maskValues, bool maskProvided, System.Collections.Generic.IList<string> warnings)
        {
            if (!maskProvided || polyline == null)
            {
                return null;
            }

            if (maskValues == null || maskValues.Count == 0)
            {
                warnings?.Add("Mask input is empty; ignoring mask for this toolpath.");
                return null;
            }

            int vertexCount = polyline.Count;
            int segmentCount = polyline.SegmentCount;

            if (segmentCount == 0)
            {
                // A polyline with no segments yields null without a warning.
                return null;
            }

            if (maskValues.Count == 1)
            {
                double constant = maskValues[0];
                return Enumerable.Repeat(constant, segmentCount).ToArray();
            }

            if (maskValues.Count == segmentCount)
            {
                return Enumerable.Take(maskValues, segmentCount).ToArray();
            }

            if (maskValues.Count == vertexCount && vertexCount > 0)
            {
                double[] perVertex = Enumerable.Take(maskValues, vertexCount).ToArray();
                if (polyline.IsClosed && vertexCount > 1)
                {
                    perVertex[vertexCount - 1] = perVertex[0];
                }
                // Per-vertex input is converted by start-vertex sampling, which discards the final
                // vertex's value.
                return VertexValuesToSegmentArray(perVertex, polyline);
            }

            warnings?.Add($"Mask length ({maskValues.Count}) does not match vertex count ({vertexCount}) or segment count ({segmentCount}); mask ignored.");
            return null;
        }

        /// <summary>
        /// Finds a baseline array for a channel (either preexisting segment channels or a scalar parameter).
        /// </summary>
        public static double[] ResolveBaselineSegments(ToolpathData tp, int segmentCount, System.Collections.Generic.IEnumerable<string> channelKeys, string parameterKey,
            double defaultValue, System.Collections.Generic.IList<string> warnings)
        {
            if (tp == null || segmentCount <= 0)
            {
                return null;
            }

            // Channel keys are tried in order. The first stored array whose length equals
            // segmentCount wins, and arrays of the wrong length are warned about and skipped.
            if (tp.SegmentChannels != null && channelKeys != null)
            {
                foreach (var key in channelKeys)
                {
                    if (tp.SegmentChannels.TryGetValue(key, out var channel) && channel != null)
                    {
                        if (channel.Length == segmentCount)
                        {
                            // The array is cloned so the caller can modify the baseline without
                            // changing the stored channel.
                            return (double[])channel.Clone();
                        }
                        warnings?.Add($"Existing channel '{key}' length ({channel.Length}) does not match segment count ({segmentCount}); ignoring as baseline.");
                    }
                }
            }

            // With no usable channel, every segment gets the parameter value if one is present,
            // otherwise defaultValue.
            double baseline = defaultValue;
            if (!string.IsNullOrEmpty(parameterKey) && tp.Parameters != null && tp.Parameters.TryGetValue(parameterKey, out var raw))
            {
                baseline = ExtractDouble(raw, defaultValue);
            }

            var arr = new double[segmentCount];
            for (int i = 0; i < segmentCount; i++)
            {
                arr[i] = baseline;
            }

            return arr;
        }

        public static double ExtractDouble(object value, double fallback)
        {
            switch (value)
            {
                case double d:
                    return d;
                case float f:
                    return f;
                case int i:
                    return i;
                case long l:
                    return l;
                case decimal dec:
                    return (double)dec;
                default:
                    // Other types fall back to parsing their ToString text with the current
                    // culture; null or unparsable values return the fallback.
                    if (value != null && double.TryParse(value.ToString(), out var parsed))
                    {
                        return parsed;
                    }
                    return fallback;
            }
        }

        /// <summary>
        /// Applies a mask by blending between the baseline array and the target array per segment.
        /// </summary>
        public static double[] BlendSegmentArrays(double[] baseline, double[] target, double[] mask)
        {
            if (target == null)
            {
                return null;
            }

            if (mask == null)
            {
                // A null mask returns the target array itself, not a copy.
                return target;
            }

            // The output length follows target; baseline and mask may be shorter.
            var blended = new double[target.Length];
            for (int i = 0; i < target.Length; i++)
            {
                // A missing or NaN baseline entry falls back to the target value, so the mask has
                // no effect at that index.
                double baseValue = baseline != null && i < baseline.Length ? baseline[i] : target[i];
                if (double.IsNaN(baseValue))
                {
                    baseValue = target[i];
                }

                // Past the end of the mask the target is used unchanged; NaN counts as 0, and
                // other values are clamped to the range 0–1.
                double maskValue = i < mask.Length ? mask[i] : 1.0;
                if (double.IsNaN(maskValue))
                {
                    maskValue = 0.0;
                }
                if (maskValue < 0.0)
                {
                    maskValue = 0.0;
                }
                if (maskValue > 1.0)
                {
                    maskValue = 1.0;
                }

                // Linear mix: baseline 2, target 4 and mask 0.25 give 2 + 0.25 × 2 = 2.5, while
                // mask 0 keeps the baseline and mask 1 gives the target.
                blended[i] = baseValue + (maskValue * (target[i] - baseValue));
            }

            return blended;
        }
    }
}
