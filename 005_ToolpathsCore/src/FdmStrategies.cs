/*
 * Computes the approach point before a toolpath and the departure point after it, and emits the
 * commands that travel between those points and the path. Each strategy's point method reads its
 * settings from the parameter dictionary through BuilderUtils.GetValue with defaults.
 * GenerateCommands calls that method and emits at most one command, or none when the point lies
 * within 1e-6 of the path point. Plunge and NoExit keep the path point itself. The ramp pair
 * offsets along the tangent using a shared helper, and the Z-hop pair raises Z within optional
 * bounds and emits a rapid move.
 */
using System;
using System.Collections.Generic;
using Rhino.Geometry;
using Toolpaths.Core;

namespace Toolpaths.Core
{
    // Shared helper for Ramp calculations
    internal static class StrategyHelper
    {
        /// <summary>
        /// Returns a point `length` away, tilted `angle` degrees up from the tangent (reversed for
        /// entry). For example, tangent (1,0,0) with angle 3 and length 5 gives an offset of about
        /// (4.993, 0, 0.262) on exit and (-4.993, 0, 0.262) on entry.
        /// </summary>
        internal static Point3d CalculateRampPoint(Point3d point, Vector3d tangent, double angle, double length, bool isEntry)
        {
            // A zero or negative length returns the input point, so the caller's distance check
            // emits no ramp.
            if (length <= 0) return point;

            var t = new Vector3d(tangent);
            if (isEntry) t.Reverse(); // Pointing backwards for entry
            t.Unitize();

            // Vertical component (aligned with ZAxis)
            Vector3d zAxis = Vector3d.ZAxis;
            Vector3d vertDir;
            
            // For a near-vertical tangent, projecting Z off the tangent would leave a near-zero
            // vector that cannot be unitized, so the Y axis is used instead.
            if (Math.Abs(t.Z) > 0.999999999) 
            {
                // If tangent is aligned with Z (vertical approach), use arbitrary horizontal component
                vertDir = Vector3d.YAxis; 
            }
            else 
            {
                // Removes the part of Z parallel to t, leaving a unit vector perpendicular to t
                // that points upward in the plane of t and Z.
                vertDir = zAxis - ((zAxis * t) * t);
                vertDir.Unitize();
            }

            // Converts the angle from degrees to radians for Math.Cos and Math.Sin.
            double angRad = angle * 3.14159265358979323846 / 180.0;
            double cos = Math.Cos(angRad);
            double sin = Math.Sin(angRad);

            // t and vertDir are unit and perpendicular in the normal branch, so the offset has
            // length `length`.
            Vector3d d = (t * (length * cos)) + (vertDir * (length * sin));
            return point + d;
        }
    }

    // ENTRY
    public class PlungeEntryStrategy : IEntryStrategy
    {
        public Point3d GetEntryPoint(Point3d toolpathStartPoint, Vector3d toolpathStartTangent, Dictionary<string, object> parameters)
        {
            return toolpathStartPoint; // Entry point is the start point
        }

        public List<ICommand> GenerateCommands(Point3d toolpathStartPoint, Vector3d toolpathStartTangent, Dictionary<string, object> parameters, int holderIndex)
        {
            return new List<ICommand>(); // No commands, the move to start is "Plunge"
        }
    }

    public class RampEntryStrategy : IEntryStrategy
    {
        public Point3d GetEntryPoint(Point3d toolpathStartPoint, Vector3d toolpathStartTangent, Dictionary<string, object> parameters)
        {
            // Defaults are a 3 degree angle and a length of 5; the ramp exit uses the same keys.
            double angle = BuilderUtils.GetValue(parameters, "RampAngle", 3.0);
            double length = BuilderUtils.GetValue(parameters, "RampLength", 5.0);
            
            // Entry: Point is "Backwards and Down"
            return StrategyHelper.CalculateRampPoint(toolpathStartPoint, toolpathStartTangent, angle, length, true);
        }

        public List<ICommand> GenerateCommands(Point3d toolpathStartPoint, Vector3d toolpathStartTangent, Dictionary<string, object> parameters, int holderIndex)
        {
            var cmds = new List<ICommand>();
            var entryPt = GetEntryPoint(toolpathStartPoint, toolpathStartTangent, parameters);

            // Skips the ramp when the entry point coincides with the start, for example when
            // RampLength is 0.
            if (entryPt.DistanceTo(toolpathStartPoint) < 1e-6) return cmds;

            // Ramp Move: Entry -> Start
            var line = new LineCurve(entryPt, toolpathStartPoint);
            // The feedrate lookup falls back in this order: RampFeedrate, then EntryFeedrate, then
            // Feedrate, then 6000.
            double entryFeed = BuilderUtils.GetValue<double>(parameters, "EntryFeedrate", BuilderUtils.GetValue(parameters, "Feedrate", 6000.0));
            double rampFeed = BuilderUtils.GetValue(parameters, "RampFeedrate", entryFeed);
            
            // A ramp feedrate takes precedence over the entry feedrate.
            var overrides = new Dictionary<string, object> { { "Feedrate", rampFeed } };
            cmds.Add(new ToolpathCommand(line, overrides, holderIndex, "Ramp Entry"));
            
            return cmds;
        }
    }

    public class ZHopEntryStrategy : IEntryStrategy
    {
        public Point3d GetEntryPoint(Point3d toolpathStartPoint, Vector3d toolpathStartTangent, Dictionary<string, object> parameters)
        {
            // The hop is added to the start Z and then clamped. For example, with start Z 0.2 and
            // hop 1, MinZHopHeight 5 gives 5, while MaxZHopHeight 1 with no minimum gives 1.
            double hop = BuilderUtils.GetValue(parameters, "ZHop", 0.0);
            double zMin = BuilderUtils.GetValue(parameters, "MinZHopHeight", 0.0);
            double zMax = BuilderUtils.GetValue(parameters, "MaxZHopHeight", 0.0);
            // This is the same inverted-bounds repair that FdmSettingsData applies, so parameters
            // passed in unresolved get identical behaviour.
            if (zMax > 0.0 && zMin > 0.0 && zMax < zMin)
            {
                zMax = zMin;
            }
            double z = toolpathStartPoint.Z + hop;
            if (zMin > 0.0)
            {
                z = Math.Max(z, zMin);
            }
            if (zMax > 0.0)
            {
                z = Math.Min(z, zMax);
            }
            return new Point3d(toolpathStartPoint.X, toolpathStartPoint.Y, z);
        }

        public List<ICommand> GenerateCommands(Point3d toolpathStartPoint, Vector3d toolpathStartTangent, Dictionary<string, object> parameters, int holderIndex)
        {
            var cmds = new List<ICommand>();
            var entryPt = GetEntryPoint(toolpathStartPoint, toolpathStartTangent, parameters);

            // With ZHop 0 and no positive bounds, the point equals the start and no move is
            // emitted.
            if (entryPt.DistanceTo(toolpathStartPoint) < 1e-6) return cmds;

            // Z-Hop Move: EntryPt -> Start
            double speed = BuilderUtils.GetValue(parameters, "ZAxisSpeed", BuilderUtils.GetValue(parameters, "FdmRapidSpeed", 6.0));
            
            // Travels from the raised point down to the start. The speed comes from ZAxisSpeed,
            // then FdmRapidSpeed, then 6.0.
            cmds.Add(new RapidMoveCommand(entryPt, toolpathStartPoint, 0, speed, holderIndex, "Z-Hop Entry"));
            
            return cmds;
        }
    }

    // EXIT
    public class NoExitStrategy : IExitStrategy
    {
        public Point3d GetDeparturePoint(Point3d toolpathEndPoint, Vector3d toolpathEndTangent, Dictionary<string, object> parameters)
        {
            return toolpathEndPoint;
        }

        public List<ICommand> GenerateCommands(Point3d toolpathEndPoint, Vector3d toolpathEndTangent, Dictionary<string, object> parameters, int holderIndex)
        {
            return new List<ICommand>();
        }
    }

    public class RampExitStrategy : IExitStrategy
    {
        public Point3d GetDeparturePoint(Point3d toolpathEndPoint, Vector3d toolpathEndTangent, Dictionary<string, object> parameters)
        {
            double angle = BuilderUtils.GetValue(parameters, "RampAngle", 3.0);
            double length = BuilderUtils.GetValue(parameters, "RampLength", 5.0);
            
            // Exit: Tangent is forward
            return StrategyHelper.CalculateRampPoint(toolpathEndPoint, toolpathEndTangent, angle, length, false);
        }

        public List<ICommand> GenerateCommands(Point3d toolpathEndPoint, Vector3d toolpathEndTangent, Dictionary<string, object> parameters, int holderIndex)
        {
            var cmds = new List<ICommand>();
            var exitPt = GetDeparturePoint(toolpathEndPoint, toolpathEndTangent, parameters);

            if (exitPt.DistanceTo(toolpathEndPoint) < 1e-6) return cmds;

            // Ramp Move: End -> Exit
            var line = new LineCurve(toolpathEndPoint, exitPt);
            // Unlike entry, no EntryFeedrate-style key is consulted: the lookup goes RampFeedrate,
            // then Feedrate, then 6000.
            double rampFeed = BuilderUtils.GetValue<double>(parameters, "RampFeedrate", BuilderUtils.GetValue(parameters, "Feedrate", 6000.0));

            var overrides = new Dictionary<string, object> { { "Feedrate", rampFeed } };
            cmds.Add(new ToolpathCommand(line, overrides, holderIndex, "Ramp Exit"));
            
            return cmds;
        }
    }

    public class ZHopExitStrategy : IExitStrategy
    {
        public Point3d GetDeparturePoint(Point3d toolpathEndPoint, Vector3d toolpathEndTangent, Dictionary<string, object> parameters)
        {
            double hop = BuilderUtils.GetValue(parameters, "ZHop", 0.0);
            double zMin = BuilderUtils.GetValue(parameters, "MinZHopHeight", 0.0);
            double zMax = BuilderUtils.GetValue(parameters, "MaxZHopHeight", 0.0);
            // The clamping mirrors the Z-hop entry, so the same parameters raise entry and exit to
            // the same bounded heights relative to their own path points.
            if (zMax > 0.0 && zMin > 0.0 && zMax < zMin)
            {
                zMax = zMin;
            }
            double z = toolpathEndPoint.Z + hop;
            if (zMin > 0.0)
            {
                z = Math.Max(z, zMin);
            }
            if (zMax > 0.0)
            {
                z = Math.Min(z, zMax);
            }
            return new Point3d(toolpathEndPoint.X, toolpathEndPoint.Y, z);
        }

        public List<ICommand> GenerateCommands(Point3d toolpathEndPoint, Vector3d toolpathEndTangent, Dictionary<string, object> parameters, int holderIndex)
        {
            var cmds = new List<ICommand>();
            var exitPt = GetDeparturePoint(toolpathEndPoint, toolpathEndTangent, parameters);

            if (exitPt.DistanceTo(toolpathEndPoint) < 1e-6) return cmds;

            // Z-Hop Move: End -> ExitPt (Override Z)
            double speed = BuilderUtils.GetValue(parameters, "ZAxisSpeed", BuilderUtils.GetValue(parameters, "FdmRapidSpeed", 6.0));
            // Travels from the path end up to the raised point, the reverse direction of the Z-hop
            // entry move.
            cmds.Add(new RapidMoveCommand(toolpathEndPoint, exitPt, 0, speed, holderIndex, "Z-Hop Exit"));
            
            return cmds;
        }
    }
}
