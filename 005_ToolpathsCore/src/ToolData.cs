using System.Collections.Generic;
using Rhino.Geometry; // Required for Brep

namespace Toolpaths.Core;

/// <summary>
/// A pure C# data class representing a single cutting tool with named geometric parts.
/// It holds the Rhino Brep geometry for the cutter portion and exposes dimension
/// properties for the complete tool.
/// </summary>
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
    public double TipDiameter { get; set; }
    public double TaperAngle { get; set; }

    /// <summary>
    /// Cutter parts start empty; the dimension properties stay at 0 until set.
    /// </summary>
    public ToolData(int number, double diameter, string description)
    {
        Number = number;
        Diameter = diameter;
        Description = description;
        CutterParts = new Dictionary<CutterPartType, Brep>();
    }
}
