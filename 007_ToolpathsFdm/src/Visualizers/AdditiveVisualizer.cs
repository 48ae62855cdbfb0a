/*
 * Turns a Program into a list of points, each stamped with the time the tool reaches it, and uses
 * that list to draw how far the tool has got at a given time. Each segment takes its length
 * divided by its speed, and these times are summed into TotalTime. SetProgram builds the list and
 * caches it per program instance. Draw calls SetProgram on every frame, then finds the segment
 * that contains the requested time. The SetStock overloads do nothing.
 */
using Rhino.Geometry;
using Rhino.Display;
using Toolpaths.Core;
using System.Drawing;

namespace Toolpaths.Fdm.Visualizers
{
    public class AdditiveVisualizer
    {
        /// <summary>
        /// The cached list belongs to this program instance. The cache is checked by reference, so
        /// editing the same Program object does not trigger a rebuild.
        /// </summary>
        private Program _currentProgram;
        public double TotalTime { get; private set; }

        private struct TimedPoint
        {
            public Point3d Position;
            public double CumulativeTime;
        }
        /// <summary>
        /// The first entry is the start point at time 0. Each later entry ends a segment of nonzero
        /// length, and since speeds here are positive, CumulativeTime increases from one entry to
        /// the next.
        /// </summary>
        private List<TimedPoint> _timedPath = new List<TimedPoint>();

        public void SetStock(Rhino.Geometry.Brep stockModel)
        {
            // No-op for FDM
        }

        public void SetStock(Rhino.Geometry.Brep stockModel, Int32 resX, Int32 resY)
        {
            // No-op for FDM
        }

        public void SetProgram(Program program)
        {
            // The path is cached per program instance. Any early return below leaves
            // _currentProgram null, so an empty program is rebuilt on every call.
            if (program == _currentProgram)
            {
                return;
            }

            // Clears the old state first, so any early return below leaves an empty path and a
            // TotalTime of 0.
            _timedPath.Clear();
            _currentProgram = null;
            TotalTime = 0;
            Point3d currentPos = Point3d.Unset;

            var commands = program.Commands;
            if (commands.Count == 0)
            {
                return;
            }

            // Find initial position
            var startCmd = commands.FirstOrDefault(c => c is ToolpathCommand || c is RapidMoveCommand);
            if (startCmd == null)
            {
                return;
            }

            // The start point comes from the first command that moves the tool; other command
            // types are ignored.
            if (startCmd is ToolpathCommand tpStart)
            {
                currentPos = tpStart.Geometry.PointAtStart;
            }
            else if (startCmd is RapidMoveCommand rmStart)
            {
                currentPos = rmStart.StartPoint.IsValid ? rmStart.StartPoint : rmStart.EndPoint;
            }

            _timedPath.Add(new TimedPoint { Position = currentPos, CumulativeTime = 0 });

            foreach (var cmd in commands)
            {
                if (cmd is ToolpathCommand tp)
                {
                    // FDM uses 'Feedrate' parameter
                    if (tp.Parameters.TryGetValue("Feedrate", out object speed) && speed is double s)
                    {
                        // A toolpath without a double Feedrate, or with a rate of zero or less,
                        // adds no time and leaves currentPos unchanged. Only its end point is
                        // used, so each move is timed as a straight chord.
                        if (s <= 0)
                        {
                            continue;
                        }

                        AddSegment(currentPos, tp.Geometry.PointAtEnd, s);
                        currentPos = tp.Geometry.PointAtEnd;
                    }
                }
                else if (cmd is RapidMoveCommand rm)
                {
                    if (rm.Speed <= 0)
                    {
                        continue;
                    }

                    // If a rapid has no valid start point, it continues from wherever the last
                    // move ended.
                    Point3d s = rm.StartPoint.IsValid ? rm.StartPoint : currentPos;

                    // Reconstruct the travel path: up by ZHop, across, down by ZHop.
                    Point3d shT = new Point3d(s.X, s.Y, s.Z + rm.ZHop);
                    // For example, with ZHop 0.4, a start of (0,0,1) and an end of (10,0,1), the
                    // lift points are (0,0,1.4) and (10,0,1.4). The three legs total 0.4 + 10 +
                    // 0.4 = 10.8 units, all at Speed.
                    Point3d s_eT = new Point3d(rm.EndPoint.X, rm.EndPoint.Y, rm.EndPoint.Z + rm.ZHop);

                    AddSegment(s, shT, rm.Speed);
                    AddSegment(shT, s_eT, rm.Speed);
                    AddSegment(s_eT, rm.EndPoint, rm.Speed);
                    currentPos = rm.EndPoint;
                }
            }

            _currentProgram = program;
        }

        /// <summary>
        /// A zero-length leg adds no point, so no entry repeats the one before it.
        /// </summary>
        private void AddSegment(Point3d start, Point3d end, double speed)
        {
            double dist = start.DistanceTo(end);
            if (dist > 0)
            {
                double time = dist / speed;
                TotalTime += time;
                _timedPath.Add(new TimedPoint { Position = end, CumulativeTime = TotalTime });
            }
        }

        public void Draw(Program program, double time, DisplayPipeline display)
        {
            SetProgram(program);

            if (_timedPath.Count < 2)
            {
                return;
            }

            // Finds the first point whose time is at or after the requested time. That point ends
            // the segment in progress.
            int idx = _timedPath.FindIndex(p => p.CumulativeTime >= time);
            if (idx == -1)
            {
                // If the time is beyond the end of the path, the last segment is used.
                idx = _timedPath.Count - 1;
            }

            // The first entry has time 0, so a requested time of 0 or less draws nothing.
            if (idx == 0)
            {
                return;
            }

            // Draw completed segments in blue
            for (int i = 0; i < idx - 1; i++)
            {
                display.DrawLine(new Line(_timedPath[i].Position, _timedPath[i + 1].Position), Color.Blue, 2);
            }

            // Draw the partial current segment in blue and the tool position in green
            var prevPoint = _timedPath[idx - 1];
            var nextPoint = _timedPath[idx];
            double segmentTimeDiff = nextPoint.CumulativeTime - prevPoint.CumulativeTime;
            double timeInState = time - prevPoint.CumulativeTime;
            // For example, if the previous point is at time 2, the next at time 6 and the
            // requested time is 3, then t = 0.25 and the tool sits a quarter of the way along the
            // segment.
            double t = segmentTimeDiff > 0 ? timeInState / segmentTimeDiff : 0;
            Point3d toolPos = prevPoint.Position + ((nextPoint.Position - prevPoint.Position) * t);

            display.DrawLine(new Line(prevPoint.Position, toolPos), Color.Blue, 2);
            display.DrawPoint(toolPos, PointStyle.X, 3, Color.Green);
        }
    }
}
