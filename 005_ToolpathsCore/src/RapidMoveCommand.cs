/*
 * Data command for a rapid move between two points, with speed, Z hop and holder index. The
 * builder passes zero hop and an Unset start for the very first move.
 */
using Rhino.Geometry;

namespace Toolpaths.Core
{
    public class RapidMoveCommand : ICommand
    {
        public Point3d StartPoint { get; set; }
        public Point3d EndPoint { get; set; }
        public double ZHop { get; set; }
        public double Speed { get; set; }
        /// <summary>
        /// Only HolderIndex is fixed at construction; the other properties can still be changed
        /// afterwards.
        /// </summary>
        public int HolderIndex { get; }
        public string Description { get; set; }

        public RapidMoveCommand(Point3d startPoint, Point3d endPoint, double zHop, double speed, int holderIndex, string description = "")
        {
            StartPoint = startPoint;
            EndPoint = endPoint;
            ZHop = zHop;
            Speed = speed;
            HolderIndex = holderIndex;
            Description = description;
        }
    }
}
