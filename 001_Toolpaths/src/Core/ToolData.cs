/*
 * Describes one cutting tool. Number, diameter and description are fixed at construction, while
 * the lengths, shaft diameter and map from cutter-part type to solid Brep can be set afterwards.
 * CutterParts starts as an empty map.
 */
using System.Collections.Generic;
using Rhino.Geometry;

namespace Toolpaths.Core
{
    public class ToolData
    {
        public int Number { get; }
        public double Diameter { get; }
        public string Description { get; }
        public Dictionary<CutterPartType, Brep> CutterParts { get; set; }
        public double FluteLength { get; set; }
        public double ShoulderLength { get; set; }
        public double ShaftDiameter { get; set; }
        public double LengthBelowHolder { get; set; }

        public ToolData(int number, double diameter, string description)
        {
            Number = number;
            Diameter = diameter;
            Description = description;
            CutterParts = new Dictionary<CutterPartType, Brep>();
        }
    }
}
