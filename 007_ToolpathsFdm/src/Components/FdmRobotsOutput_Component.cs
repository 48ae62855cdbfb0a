/*
 * Converts the toolpath program inside FDM simulation data into five parallel lists for robot
 * programming: target planes, TCP speeds, extrusion values, filament speeds and move types.
 * SolveInstance walks the program's commands in order and carries three pieces of loop state from
 * command to command: the running orientation, the last position and the cumulative extrusion.
 * Because of this, each command's plane depends on the commands before it. Print polylines yield
 * one target per segment, rapid moves yield one or two, and extruder moves yield one.
 * CalculatePrintPlane picks each orientation according to the mode, and FlipPlane turns every
 * output plane so its normal points down. In Aligned behavior, a pre-scan first maps travel
 * commands to the orientation of the next print.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using Toolpaths.Core;
using Toolpaths.Fdm.Core;
using Toolpaths.Fdm.Goo;

namespace Toolpaths.Fdm.Components
{
    /// <summary>
    /// The output lists are index-aligned, so entry k of each list describes the same target.
    /// </summary>
    public class FdmRobotsOutput_Component: GH_Component
    {
        public FdmRobotsOutput_Component() : base("FDM Robots Output", "FdmRobot", "Extracts planes, speeds, and extrusion data from FDM Simulation Data for robotic fabrication.", "Toolpaths", "FDM") { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("Simulation Data", "D", "FDM Simulation Data (contains Program and Settings)", GH_ParamAccess.item);
            pManager.AddIntegerParameter("Orientation", "O", "Plane Orientation Mode:\n0 = Global XY (Fixed)\n1 = Pitch / No Yaw (Fixed X-Yaw)\n2 = Parallel Transport (X aligned to Tangent)", GH_ParamAccess.item, 0);
            pManager.AddIntegerParameter("Behavior", "B", "Z-Hop Orientation Behavior:\n0 = Lazy (Maintains previous orientation)\n1 = Aligned (Pre-aligns to next print orientation during travel)", GH_ParamAccess.item, 1);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddPlaneParameter("Planes", "P", "Target planes", GH_ParamAccess.list);
            pManager.AddNumberParameter("Speeds", "S", "TCP Speed in mm/s for the move arriving at this plane. Returns 0 for stationary moves.", GH_ParamAccess.list);
            pManager.AddNumberParameter("Extrusion", "E", "Cumulative or Segment extrusion (mm) at this plane (matching Machine settings)", GH_ParamAccess.list);
            pManager.AddNumberParameter("Extrusion Speed", "ES", "Calculated linear filament speed (mm/s) for the move arriving at this plane.", GH_ParamAccess.list);
            pManager.AddIntegerParameter("Types", "T", "Move type: 0=Travel, 1=Print, 2=Retract", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            object dataObj = null;
            int orientMode = 0;
            int behaviorMode = 1; // 0 = Lazy, 1 = Aligned
            // If the data input does not resolve, the component returns before setting any output.
            if (!DA.GetData(0, ref dataObj)) return;
            DA.GetData(1, ref orientMode);
            DA.GetData(2, ref behaviorMode);


            FdmSimulationData simData = null;
            // The input may arrive as the raw object or wrapped in a goo type, and all three
            // shapes unwrap to the same FdmSimulationData. Anything else leaves simData null.
            if (dataObj is FdmSimulationData simData2)
                simData = simData2;
            else if (dataObj is FdmSimulationDataGoo simData3)
                simData = simData3.Value;
            else if (dataObj is GH_Goo<FdmSimulationData> gooSim)
                simData = gooSim.Value;

            if (simData == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Invalid Simulation Data input.");
                return;
            }
            // Preview results are not converted, and the blank-level message explains the mode
            // switch without raising an error.
            if (simData.IsPreview)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Blank, "FDM Processor is in Preview mode. Switch the processor to Simulation mode to extract robot output.");
                return;
            }

            Toolpaths.Core.Program program = simData.Program;
            if (program == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Simulation Data contains no Program.");
                return;
            }

            List<Plane> planes = new List<Plane>();
            List<double> speeds = new List<double>();
            List<double> extrusions = new List<double>();
            List<double> extrusionSpeeds = new List<double>();
            List<int> types = new List<int>();

            // Diameters of 0.001 mm or less count as unset and fall back to 1.75 mm, which keeps
            // the filament area below from being zero.
            double fLength = simData.Settings.FilamentDiameter;
            if (fLength <= 0.001) fLength = 1.75;
            // In relative extrusion mode each target outputs its own filament length; otherwise
            // the running total is output.
            bool useSegmentExtrusion = simData.Settings.ExtrusionCoordinateMode == Toolpaths.Core.EPosMode.Relative;
            double cumulativeExtrusion = 0.0;
            // The running orientation starts as world XY. In mode 2 the first print segment is
            // therefore rotated from world XY, not built from the up-vector start frame in
            // CalculatePrintPlane.
            Plane currentOrientation = Plane.WorldXY;
            Point3d lastPoint = Point3d.Unset;

            // For "Aligned" behavior (Z-Hop lookahead), we pre-scan the program
            // to find Wait Markers and the subsequent extrusion corners.
            Dictionary<int, Plane> waitMarkerPreAlignments = new Dictionary<int, Plane>();
            // Every non-toolpath command counts as a marker, and the scan jumps over each run of
            // them to the next toolpath. Example: for [Print, Retract, RapidUp, RapidOver,
            // RapidDown, Prime, Print], markerIdx is 1 and extrStart is 6, so indices 2 to 5
            // receive the plane of the next print's first segment.
            if (behaviorMode == 1)
            {
                for (int i = 0; i < program.Commands.Count; i++)
                {
                    if (!(program.Commands[i] is ToolpathCommand)) // "wait marker"
                    {
                        int markerIdx = i;
                        int extrStart = i;
                        while (extrStart < program.Commands.Count && !(program.Commands[extrStart] is ToolpathCommand))
                            extrStart++;

                        // Passing Plane.Unset makes mode 2 build its frame from world Z and the
                        // tangent, independent of earlier moves. If the next toolpath has fewer
                        // than two points or a zero-length first segment, the plane stays invalid
                        // and the run gets no entries.
                        Plane nextPrintPlane = Plane.Unset;
                        if (extrStart < program.Commands.Count && program.Commands[extrStart] is ToolpathCommand pt &&
                            ExtractPolyline(pt) is var tp && tp != null && tp.Count >= 2)
                        {
                            nextPrintPlane = CalculatePrintPlane(tp[0], tp[1], orientMode, Plane.Unset);
                        }

                        // Apply this alignment to all travel commands between markerIdx and extrStart
                        if (nextPrintPlane.IsValid)
                        {
                            for (int j = markerIdx; j < extrStart; j++)
                            {
                                // The first command of each run is skipped so it keeps the
                                // orientation of the print it follows. Only at index 0, where no
                                // print precedes it, is the first command included.
                                if (j > markerIdx || markerIdx == 0) // Always cover the very first command if it's a marker
                                    waitMarkerPreAlignments[j] = nextPrintPlane;
                            }
                        }
                        // Jumping to extrStart, followed by the loop's own increment, skips that
                        // toolpath command, which needs no entry.
                        i = extrStart;
                    }
                }
            }

            for (int cmdIdx = 0; cmdIdx < program.Commands.Count; cmdIdx++)
            {
                ICommand cmd = program.Commands[cmdIdx];
                // Each polyline segment becomes one type-1 target at its end point; the polyline's
                // first vertex is never emitted as a target.
                if (cmd is ToolpathCommand pt)
                {
                    Polyline p = ExtractPolyline(pt);
                    if (p == null || p.Count < 2) continue;

                    // Feedrate falls back to 100 when the command has none, and it is output
                    // unchanged as the TCP speed for every segment of this path.
                    double moveSpeed = 100.0;
                    if (pt.Parameters?.ContainsKey("Feedrate") == true) moveSpeed = Convert.ToDouble(pt.Parameters["Feedrate"]);

                    // SegmentVolumes is matched to segments by index, so a missing or short list
                    // gives 0 volume for every uncovered segment.
                    IList<double> segmentVolumes = null;
                    if (pt.Parameters?.ContainsKey("SegmentVolumes") == true)
                    {
                        var vol = pt.Parameters["SegmentVolumes"];
                        if (vol is IList<double> list) segmentVolumes = list;
                        else if (vol is double[] arr) segmentVolumes = arr;
                    }

                    // Resolve filament diameter from path parameters if present, else use global SimulationSettings
                    double absFLength = fLength;
                    // A per-path diameter overrides the global one only when it converts to a
                    // number above 0.001. Conversion failures are swallowed and the global value
                    // stays.
                    if (pt.Parameters != null && pt.Parameters.TryGetValue("Filament Diameter", out var dVal) && dVal is IConvertible conv)
                    {
                        try { double dd = Convert.ToDouble(conv); if (dd > 0.001) absFLength = dd; } catch { }
                    }
                    // For example, 1.75 mm filament gives an area of about 2.405 mm².
                    double filamentArea = Math.PI * Math.Pow(absFLength / 2.0, 2);

                    for (int i = 0; i < p.Count - 1; i++)
                    {
                        Point3d end = p[i + 1];
                        Point3d start = p[i];
                        // Passing currentOrientation in lets mode 2 carry the frame from segment
                        // to segment.
                        Plane rotationPlane = CalculatePrintPlane(start, end, orientMode, currentOrientation);
                        currentOrientation = rotationPlane;
                        lastPoint = end;
                        Plane flippedPlane = FlipPlane(rotationPlane);
                        double vol = (segmentVolumes != null && i < segmentVolumes.Count) ? segmentVolumes[i] : 0.0;
                        // Dividing volume by the filament cross-section gives filament length:
                        // 4.81 mm³ over 2.405 mm² is 2.0 mm.
                        double addedEx = filamentArea > 1e-9 ? vol / filamentArea : 0.0;
                        cumulativeExtrusion += addedEx;
                        double dist = (end - start).Length;
                        // This is filament length over the segment's travel time, dist /
                        // moveSpeed. A 10 mm segment at 20 takes 0.5 s, so 2.0 mm of filament runs
                        // at 4.0 per second. Zero-length segments report 0.
                        double exSpeed = dist > 1e-6 ? (addedEx * moveSpeed / dist) : 0.0;
                        planes.Add(flippedPlane);
                        speeds.Add(moveSpeed);
                        extrusions.Add(useSegmentExtrusion ? addedEx : cumulativeExtrusion);
                        extrusionSpeeds.Add(exSpeed);
                        types.Add(1);
                    }
                }
                else if (cmd is RapidMoveCommand rmc)
                {
                    // Rapid moves are told apart only by their Description, which is compared
                    // without regard to case.
                    bool isInitialSafe = string.Equals(rmc.Description, "Initial Safe Move", StringComparison.OrdinalIgnoreCase);
                    bool isFinalRetract = string.Equals(rmc.Description, "Final Retract", StringComparison.OrdinalIgnoreCase);

                    // The pre-aligned plane replaces the running orientation only in Aligned mode
                    // and only for indices the pre-scan filled. Its origin is overwritten below,
                    // so only its axes are used.
                    Plane targetOrientation = (behaviorMode == 1 && waitMarkerPreAlignments.ContainsKey(cmdIdx))
                                              ? waitMarkerPreAlignments[cmdIdx]
                                              : currentOrientation;

                    if (isInitialSafe)
                    {
                        // This emits two targets. The first is a pure Z move at the last point's
                        // XY, run at ZAxisSpeed; the second moves to the end point at the
                        // command's speed. With no earlier point, both targets sit at the end
                        // point.
                        Point3d bridgePoint = lastPoint.IsValid ? new Point3d(lastPoint.X, lastPoint.Y, rmc.EndPoint.Z) : rmc.EndPoint;
                        Plane bridgePlane = targetOrientation;
                        bridgePlane.Origin = bridgePoint;
                        planes.Add(FlipPlane(bridgePlane));
                        speeds.Add(simData.Settings.ZAxisSpeed);
                        // Travel adds no filament: the output is 0 in relative mode and the
                        // unchanged total otherwise.
                        extrusions.Add(useSegmentExtrusion ? 0.0 : cumulativeExtrusion); extrusionSpeeds.Add(0.0);
                        types.Add(0);

                        Plane finalPlane = targetOrientation;
                        finalPlane.Origin = rmc.EndPoint;
                        planes.Add(FlipPlane(finalPlane));
                        speeds.Add(rmc.Speed);
                        extrusions.Add(useSegmentExtrusion ? 0.0 : cumulativeExtrusion); extrusionSpeeds.Add(0.0);
                        types.Add(0);

                        currentOrientation = finalPlane;
                        lastPoint = rmc.EndPoint;
                    }
                    else if (isFinalRetract)
                    {
                        // This emits a single target at the end point, always at ZAxisSpeed
                        // whatever the command's own speed.
                        Plane finalZPlane = targetOrientation;
                        finalZPlane.Origin = rmc.EndPoint;
                        planes.Add(FlipPlane(finalZPlane));
                        speeds.Add(simData.Settings.ZAxisSpeed);
                        extrusions.Add(useSegmentExtrusion ? 0.0 : cumulativeExtrusion); extrusionSpeeds.Add(0.0);
                        types.Add(0);

                        currentOrientation = finalZPlane;
                        lastPoint = rmc.EndPoint;
                    }
                    else
                    {
                        Plane nextPlane = targetOrientation;
                        nextPlane.Origin = rmc.EndPoint;

                        double assignedSpeed = rmc.Speed;
                        // A move whose X and Y match the last point within 1e-6 but whose Z
                        // changes is treated as a Z-hop and gets ZAxisSpeed. Any other rapid keeps
                        // its own speed.
                        if (lastPoint.IsValid)
                        {
                            Point3d endPoint = rmc.EndPoint;
                            double dX = Math.Abs(lastPoint.X - endPoint.X);
                            double dY = Math.Abs(lastPoint.Y - endPoint.Y);
                            double dZ = Math.Abs(lastPoint.Z - endPoint.Z);
                            if (dX < 1e-6 && dY < 1e-6 && dZ > 1e-6)
                            {
                                assignedSpeed = simData.Settings.ZAxisSpeed;
                            }
                        }

                        planes.Add(FlipPlane(nextPlane));
                        speeds.Add(assignedSpeed);
                        extrusions.Add(useSegmentExtrusion ? 0.0 : cumulativeExtrusion); extrusionSpeeds.Add(0.0);
                        types.Add(0);

                        // Travel planes become the starting frame for the next print segment, so
                        // in mode 2 the frame continues from the travel orientation.
                        currentOrientation = nextPlane;
                        lastPoint = rmc.EndPoint;
                    }
                }
                else if (cmd is ExtruderMoveCommand emc)
                {
                    // Retract / Prime move.
                    Plane primePlane = (behaviorMode == 1 && waitMarkerPreAlignments.ContainsKey(cmdIdx))
                                       ? waitMarkerPreAlignments[cmdIdx]
                                       : currentOrientation;
                    // For a retract or prime, Distance is added to the running total with its
                    // sign. The TCP speed is 0, and the extrusion-speed output is the magnitude of
                    // the command's speed.
                    currentOrientation = primePlane;
                    Plane flippedPlane = FlipPlane(primePlane);
                    double addedEx = emc.Distance;
                    cumulativeExtrusion += addedEx;
                    planes.Add(flippedPlane);
                    speeds.Add(0.0);
                    extrusions.Add(useSegmentExtrusion ? addedEx : cumulativeExtrusion);
                    extrusionSpeeds.Add(Math.Abs(emc.Speed));
                    types.Add(2);
                }
            }

            // Every branch adds to all five lists together, so they leave with equal lengths.
            DA.SetDataList(0, planes);
            DA.SetDataList(1, speeds);
            DA.SetDataList(2, extrusions);
            DA.SetDataList(3, extrusionSpeeds);
            DA.SetDataList(4, types);
        }

        /// <summary>
        /// Swapping X and Y reverses the normal. World XY becomes X (0,1,0), Y (1,0,0) and Z
        /// (0,0,-1), a downward-facing tool frame.
        /// </summary>
        private Plane FlipPlane(Plane plane)
        {
            return new Plane(plane.Origin, plane.YAxis, plane.XAxis);
        }

        /// <summary>
        /// Polyline curves convert directly, and other curves convert only when TryGetPolyline
        /// succeeds. Otherwise the result is null and the caller skips the command.
        /// </summary>
        private Polyline ExtractPolyline(ToolpathCommand cmd)
        {
            if (cmd.Geometry is PolylineCurve pl) return pl.ToPolyline();
            if (cmd.Geometry is Curve c && c.TryGetPolyline(out Polyline p)) return p;
            return null;
        }

        /// <summary>
        /// Returns the plane for the segment from pStart to pEnd, with its origin at pEnd in every
        /// mode. Segments shorter than 1e-9 return previousPlane untouched, and that plane may be
        /// Plane.Unset.
        /// </summary>
        private Plane CalculatePrintPlane(Point3d pStart, Point3d pEnd, int mode, Plane previousPlane)
        {
            Vector3d tangent = pEnd - pStart;
            double len = tangent.Length;

            if (len < 1e-9) return previousPlane;
            tangent.Unitize();

            if (mode == 2) // Parallel Transport
            {
                if (!previousPlane.IsValid)
                {
                    // For the very first move, align to the tangent and
                    // use world Z as an up-vector to resolve the swing initially.
                    Vector3d initUp = Vector3d.ZAxis;
                    Vector3d initYAxis = Vector3d.CrossProduct(initUp, tangent);
                    if (initYAxis.Length < 0.001) initYAxis = Vector3d.YAxis; // Edge case: vertical first move
                    previousPlane = new Plane(pStart, tangent, initYAxis);
                }

                // The frame is turned by the rotation that takes the old X axis onto the new
                // tangent about the previous origin. Y and Z follow X through the same rotation.
                Vector3d oldX = previousPlane.XAxis;
                double dot = oldX * tangent;

                // Degenerate case: tangent is perfectly aligned/anti-aligned with oldX
                if (Math.Abs(dot) > 0.999999)
                {
                    // No rotation needed, just translate.
                    Plane pTrans = previousPlane;
                    // This branch also applies when the direction reverses exactly (dot near -1),
                    // so X then points against the direction of travel.
                    pTrans.Origin = pEnd;
                    return pTrans;
                }
                else
                {
                    // Rotates the X-axis by exactly the change in tangent angle.
                    Transform transform = Transform.Rotation(oldX, tangent, previousPlane.Origin);
                    Plane pNew = previousPlane;
                    pNew.Transform(transform);
                    pNew.Origin = pEnd;
                    return pNew;
                }
            }
            else if (mode == 1) // Pitch / No Yaw (Fixed XZ)
            {
                // X axis keeps the tangent's pitch within the XZ plane
                double pitch = Math.Asin(tangent.Z);
                // X keeps the tangent's climb but always heads along +X. Tangents (0.6,0,0.8) and
                // (0,0.6,0.8) both give a pitch of asin(0.8), about 53.13°, and X = (0.6,0,0.8).
                Vector3d px = new Vector3d(Math.Cos(pitch), 0, Math.Sin(pitch));
                Vector3d py = Vector3d.YAxis;
                // Segments with |z| above 0.999 use world X as the Y direction instead of world Y.
                if (Math.Abs(tangent.Z) > 0.999) py = Vector3d.XAxis;
                return new Plane(pEnd, px, py);
            }
            else // Mode 0: Global XY (Fixed)
            {
                // Mode 0 and any mode value other than 1 or 2 use fixed world XY axes.
                Plane p = Plane.WorldXY;
                p.Origin = pEnd;
                return p;
            }
        }



        protected override Bitmap Icon => Properties.Resources.FDM_RobotOutput_icon;
        public override Guid ComponentGuid => new Guid("36488390-5085-407B-8935-7634F7027A23");
        public override GH_Exposure Exposure => GH_Exposure.tertiary;
    }
}
