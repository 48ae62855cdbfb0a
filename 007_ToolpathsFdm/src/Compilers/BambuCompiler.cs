/*
 * Turns a list of printer commands into G-code text in two passes over the same list. The first
 * pass adds up the extruded volume of every toolpath segment and of every positive extruder move.
 * The second pass writes one or more G-code lines per command and keeps a running volume so it can
 * emit M73 progress percentages against that total. SegmentVolume is shared by both passes, so the
 * total and the running sum are built from the same per-segment numbers. The E axis is tracked as
 * one running total and written either as increments or as absolute positions, depending on the
 * settings.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using Rhino.Geometry;
using Toolpaths.Core;
using Toolpaths.Core.Compilers;

namespace Toolpaths.Fdm.Compilers
{
    /// <summary>
    /// Compiles a Program IR into Bambu Studio style G-code.
    /// </summary>
    public class BambuCompiler : IGCodeCompiler
    {
        /// <summary>
        /// Supplies the filament diameter and the E coordinate mode; the constructor guarantees it
        /// is never null.
        /// </summary>
        private readonly FdmSettingsData _settings;

        public BambuCompiler(FdmSettingsData settings)
        {
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        }

        public string Compile(Program program, object toolLibrary, bool verbose)
        {
            var sb = new StringBuilder();
            var culture = CultureInfo.InvariantCulture;

            // Cross-section of the filament, used to turn volume into filament length; a 1.75 mm
            // diameter gives pi × 0.875² ≈ 2.405 mm².
            double filamentArea = Math.PI * Math.Pow(_settings.FilamentDiameter / 2.0, 2.0);
            // Cumulative E shared by toolpaths and extruder moves; it is what gets written when E
            // is absolute.
            double totalEPosition = 0.0;
            bool isRelativeE = _settings.ExtrusionCoordinateMode == EPosMode.Relative;
            // Denominator for progress; if it stays 0, no M73 line is ever written.
            double totalPrintVolume = 0.0;

            foreach (var cmd in program.Commands)
            {
                if (cmd is ToolpathCommand toolPath)
                {
                    if (toolPath.Geometry != null && toolPath.Geometry.TryGetPolyline(out Polyline pl))
                    {
                        // Volumes are resolved per segment in the same order the second pass
                        // uses.
                        toolPath.Parameters.TryGetValue("SegmentVolumes", out var volsObj);
                        var segVols = volsObj as double[];
                        for (int i = 0; i < pl.SegmentCount; i++)
                            totalPrintVolume += SegmentVolume(toolPath, pl, segVols, i);
                    }
                }
                else if (cmd is ExtruderMoveCommand emc)
                {
                    if (emc.Distance > 0)
                    {
                        // Negative distances (retractions) are left out here, matching the second
                        // pass, which only counts positive moves toward progress.
                        totalPrintVolume += emc.Distance * filamentArea;
                    }
                }
            }

            double currentVolume = 0.0;
            // Starting at -1 lets the first computed percentage, even 0, be written.
            int lastProgress = -1;

            foreach (var cmd in program.Commands)
            {
                // Reset for each command; only toolpath segments and positive extruder moves add
                // to it.
                double deltaVolume = 0.0;

                switch (cmd)
                {
                    case CommentCommand comment:
                        sb.AppendLine($"; {comment.Text}");
                        break;

                    case CustomCodeCommand custom:
                        if (!string.IsNullOrWhiteSpace(custom.Code))
                            sb.AppendLine(custom.Code);
                        break;

                    case SetTemperatureCommand temp:
                        // M109 waits for the target temperature and M104 does not; the invariant
                        // culture keeps a dot as the decimal separator.
                        sb.AppendLine($"{(temp.WaitForTarget ? "M109" : "M104")} S{temp.Temperature.ToString("F2", culture)}");
                        break;

                    case SetBedTemperatureCommand bedTemp:
                        sb.AppendLine($"{(bedTemp.WaitForTarget ? "M190" : "M140")} S{bedTemp.Temperature.ToString("F2", culture)}");
                        break;

                    case RapidMoveCommand rapid:
                        // Speed is multiplied by 60 for the F word, with negatives clamped to 0;
                        // 50 becomes F3000.00.
                        double rapidMmPerMin = Math.Max(0.0, rapid.Speed) * 60.0;
                        sb.AppendLine($"G0 X{rapid.EndPoint.X.ToString("F4", culture)} Y{rapid.EndPoint.Y.ToString("F4", culture)} Z{rapid.EndPoint.Z.ToString("F4", culture)} F{rapidMmPerMin.ToString("F2", culture)}");
                        break;

                    case ToolpathCommand tp:
                        // An EMode of 4 leaves extrusionAmount at 0, so this toolpath's segments
                        // get no E word. A missing feedrate falls back to 100, written as
                        // F6000.00.
                        bool isAbsoluteE = tp.Parameters.TryGetValue("EMode", out var eObj) && eObj is int eInt && eInt == 4;
                        double feedrate = tp.Parameters.TryGetValue("Feedrate", out var fObj) && fObj is double fd ? fd : 100.0;

                        // Handle Polyline geometry
                        if (tp.Geometry != null && tp.Geometry.TryGetPolyline(out Polyline pPolyline))
                        {
                            tp.Parameters.TryGetValue("SegmentVolumes", out var segVolsObj);
                            var segVols = segVolsObj as double[];

                            double[] segTemps = null;
                            if (tp.Parameters.TryGetValue("SegmentTemperatures", out var segTempsObj) && segTempsObj is double[] sTempsArr)
                            {
                                segTemps = sTempsArr;
                            }
                            
                            // NaN means no temperature has been written yet for this toolpath, so
                            // the first valid one always is.
                            double lastTemp = double.NaN;

                            for (int i = 0; i < pPolyline.SegmentCount; i++)
                            {
                                // Missing, out-of-range or non-positive entries become NaN, which
                                // keeps the previous temperature.
                                double currentTemp = (segTemps != null && i < segTemps.Length && segTemps[i] > 0.0) ? segTemps[i] : double.NaN;
                                if (!double.IsNaN(currentTemp) && (double.IsNaN(lastTemp) || Math.Abs(currentTemp - lastTemp) > 0.001))
                                {
                                    sb.AppendLine($"M104 S{currentTemp.ToString("F1", culture)}");
                                    lastTemp = currentTemp;
                                }

                                double segVol = SegmentVolume(tp, pPolyline, segVols, i);

                                deltaVolume += segVol;

                                double extrusionAmount = 0.0;

                                if (!isAbsoluteE && filamentArea > 0)
                                {
                                    // Volume divided by area gives filament length; 2.405 mm³ at
                                    // 2.405 mm² is about 1 mm of E.
                                    extrusionAmount = segVol / filamentArea;
                                }

                                string eStr = "";

                                // Amounts below 1e-9 produce a move with no E word and leave the
                                // running total unchanged.
                                if (Math.Abs(extrusionAmount) > 0.000000001)
                                {
                                    totalEPosition += extrusionAmount;
                                    // Relative mode writes the increment; absolute mode writes the
                                    // new cumulative position.
                                    double eValue = isRelativeE ? extrusionAmount : totalEPosition;
                                    eStr = $" E{eValue.ToString("F5", culture)}";
                                }

                                // Segment i ends at vertex i+1; the move relies on the previous
                                // position already being the segment's start.
                                var endPoint = pPolyline[i + 1];
                                double feedMmPerMin = Math.Max(0.0, feedrate) * 60.0;

                                sb.AppendLine($"G1 X{endPoint.X.ToString("F4", culture)} Y{endPoint.Y.ToString("F4", culture)} Z{endPoint.Z.ToString("F4", culture)}{eStr} F{feedMmPerMin.ToString("F2", culture)}");
                            }
                        }
                        break;

                    case ExtruderMoveCommand emove:
                        // Distance times area, so this is a volume even though it is named in
                        // millimetres.
                        double emMm = emove.Distance * filamentArea;
                        if (emove.Distance > 0) deltaVolume += emMm;
                        double emFeed = Math.Max(0.0, emove.Speed) * 60.0;

                        // Retractions also shift the running total, so later absolute E values
                        // continue from the retracted position.
                        totalEPosition += emove.Distance;
                        double emVal = isRelativeE ? emove.Distance : totalEPosition;
                        
                        sb.AppendLine($"G1 E{emVal.ToString("F5", culture)} F{emFeed.ToString("F2", culture)}");
                        break;
                }

                // The percentage is floored and only written when it rises, so no value repeats;
                // 33.3 of 100 mm³ gives P33.
                if (deltaVolume > 0 && totalPrintVolume > 0)
                {
                    currentVolume += deltaVolume;
                    int newProgress = (int)Math.Floor((currentVolume / totalPrintVolume) * 100.0);
                    
                    if (newProgress > lastProgress)
                    {
                        lastProgress = newProgress;
                        sb.AppendLine($"M73 P{lastProgress}");
                    }
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Picks a segment's volume in order of precedence: the explicit per-segment array, then
        /// length × "E cross-section", then length × width × height, otherwise 0. For example, a
        /// length of 10 with width 0.4 and height 0.2 gives 0.8.
        /// </summary>
        private static double SegmentVolume(ToolpathCommand tp, Polyline polyline, double[] segVols, int i)
        {
            // If the array is shorter than the segment count, the remaining indices use the
            // fallbacks.
            if (segVols != null && i < segVols.Length)
                return segVols[i];
            double segLength = polyline.SegmentAt(i).Length;
            if (tp.Parameters.TryGetValue("E cross-section", out var crossObj) && crossObj is double cross)
                return segLength * cross;
            if (tp.Parameters.TryGetValue("E width", out var wObj) && wObj is double width
                && tp.Parameters.TryGetValue("E height", out var hObj) && hObj is double height)
                return segLength * width * height;
            return 0.0;
        }
    }
}
