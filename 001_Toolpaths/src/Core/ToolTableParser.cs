/*
 * Reads a plain-text tool table into a ToolLibrary that starts with tool 0, "No Tool". A missing
 * or empty path yields only that entry. Each trimmed line matching the T/P/Z/D pattern with a
 * semicolon and description becomes a tool, and other lines are skipped. The P and Z values are
 * matched but unused. Each tool gets lengths of 100, a shaft diameter equal to its cutting
 * diameter, and a 100-unit capped cylinder on world XY as its flute.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using Rhino.Geometry;
using System;
using Newtonsoft.Json;
using Toolpaths.Core.Fusion360;

namespace Toolpaths.Core
{
    public static class ToolTableParser
    {
        public static ToolLibrary Parse(string filePath)
        {
            var tools = new List<ToolData>
            {
                new ToolData(0, 0, "No Tool")
            };

            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
                return new ToolLibrary(tools);

            var lines = File.ReadAllLines(filePath);
            
            // Example: "T3 P3 Z-12.5 D6.0 ; 6mm flat" gives number 3, diameter 6.0 and description
            // "6mm flat". Matching ignores case, and D accepts only digits and dots.
            var regex = new Regex(@"^T(\d+)\s+P\d+\s+Z-?[\d\.]+\s+D([\d\.]+)\s*;\s*(.*)$", RegexOptions.IgnoreCase);

            foreach (var line in lines)
            {
                var match = regex.Match(line.Trim());
                if (match.Success)
                {
                    var num = int.Parse(match.Groups[1].Value);
                    var dia = double.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
                    var desc = match.Groups[3].Value.Trim();
                    
                    var tool = new ToolData(num, dia, desc) { 
                        FluteLength = 100, 
                        ShoulderLength = 100, 
                        LengthBelowHolder = 100,
                        ShaftDiameter = dia
                    };
                    
                    Plane p = Plane.WorldXY;
                    Cylinder cyl = new Cylinder(new Circle(p, dia / 2.0), 100);
                    tool.CutterParts[CutterPartType.Flute] = cyl.ToBrep(true, true);
                    
                    tools.Add(tool);
                }
            }

            // A table line with T0, or two lines with the same number: the later one is kept.
            return new ToolLibrary(tools);
        }
    }
}
