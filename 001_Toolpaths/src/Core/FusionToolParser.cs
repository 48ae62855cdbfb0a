/*
 * Reads a Fusion 360 tool library JSON file and converts it into a ToolLibrary of ToolData and
 * HolderData with simple solid Breps. Parse deserializes the file and turns each non-holder entry
 * that has geometry and post-process data into a tool, with cutter parts from
 * CreateCutterGeometryParts. It also registers each distinct holder once by Guid, using
 * CreateHolderGeometryParts. All solids are built upward along world Z, with the tool tip and the
 * holder base at Z 0.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Rhino.Geometry;
using Toolpaths.Core.Fusion360;

namespace Toolpaths.Core
{
    /// <summary>
    /// A standalone helper class to parse a Fusion 360 CNC tool library file and convert
    /// its contents into a RhinoCommon-compatible ToolLibrary object.
    /// This class contains no Grasshopper or UI dependencies.
    /// </summary>
    public static class FusionToolParser
    {
        /// <summary>
        /// Parses a Fusion 360 tool library JSON file.
        /// </summary>
        /// <param name="filePath">The full path to the .json tool library file.</param>
        /// <returns>A pure data ToolLibrary object.</returns>
        public static ToolLibrary Parse(string filePath)
        {
            // Tool 0 "No Tool" always comes first, so a missing file or empty library still yields
            // a library with one entry and no holders.
            var tools = new List<ToolData> { new ToolData(0, 0.0, "No Tool") };
            var holderRegistry = new Dictionary<string, HolderData>();

            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
            {
                return new ToolLibrary(tools, null);
            }

            string json = File.ReadAllText(filePath);
            // Malformed JSON makes the deserializer throw, and Parse lets that exception
            // propagate.
            var fusionLibrary = JsonConvert.DeserializeObject<FusionToolLibrary>(json);

            if (fusionLibrary?.Data == null)
            {
                return new ToolLibrary(tools, null);
            }

            foreach (var fusionTool in fusionLibrary.Data)
            {
                // Holder entries, and entries lacking geometry or post-process data, do not become
                // tools; the tool number comes from PostProcess.Number.
                if (fusionTool.Type != "holder" && fusionTool.Geometry != null && fusionTool.PostProcess != null)
                {
                    var cutterParts = CreateCutterGeometryParts(fusionTool.Geometry);
                    var toolData = new ToolData(fusionTool.PostProcess.Number, fusionTool.Geometry.Diameter, fusionTool.Description)
                    {
                        CutterParts = cutterParts,
                        FluteLength = fusionTool.Geometry.FluteLength,
                        ShoulderLength = fusionTool.Geometry.ShoulderLength,
                        ShaftDiameter = fusionTool.Geometry.ShaftDiameter,
                        LengthBelowHolder = fusionTool.Geometry.BodyLength
                    };
                    tools.Add(toolData);
                }

                // Holders are deduplicated by Guid. A holder that yields no parts is not
                // registered, so a later tool sharing its Guid tries again.
                if (fusionTool.Holder?.Segments != null && !string.IsNullOrEmpty(fusionTool.Holder.Guid) && !holderRegistry.ContainsKey(fusionTool.Holder.Guid))
                {
                    var holderParts = CreateHolderGeometryParts(fusionTool.Holder);
                    if (holderParts.Count > 0)
                    {
                        var holderData = new HolderData(fusionTool.Holder.Description, holderParts);
                        holderRegistry.Add(fusionTool.Holder.Guid, holderData);
                    }
                }
            }

            return new ToolLibrary(tools, holderRegistry.Values.ToList());
        }

        private static Dictionary<CutterPartType, Brep> CreateCutterGeometryParts(Geometry geo)
        {
            var parts = new Dictionary<CutterPartType, Brep>();
            if (geo == null) return parts;

            var basePlane = Plane.WorldXY;

            // Parts stack along Z from the tip. Flute 20, shoulder 25 and body 50 give a flute
            // from 0 to 20 and a shoulder from 20 to 25 at cutter diameter, then a shaft from 25
            // to 50 at shaft diameter. A part is skipped when its length would be zero or
            // negative.
            if (geo.FluteLength > 0)
            {
                var fluteCylinder = new Cylinder(new Circle(basePlane, geo.Diameter / 2.0), geo.FluteLength);
                parts[CutterPartType.Flute] = fluteCylinder.ToBrep(true, true);
            }
            if (geo.ShoulderLength > geo.FluteLength)
            {
                var shoulderPlane = new Plane(new Point3d(0, 0, geo.FluteLength), Vector3d.ZAxis);
                var shoulderCylinder = new Cylinder(new Circle(shoulderPlane, geo.Diameter / 2.0), geo.ShoulderLength - geo.FluteLength);
                parts[CutterPartType.Shoulder] = shoulderCylinder.ToBrep(true, true);
            }
            if (geo.BodyLength > geo.ShoulderLength)
            {
                var shaftPlane = new Plane(new Point3d(0, 0, geo.ShoulderLength), Vector3d.ZAxis);
                var shaftCylinder = new Cylinder(new Circle(shaftPlane, geo.ShaftDiameter / 2.0), geo.BodyLength - geo.ShoulderLength);
                parts[CutterPartType.Shaft] = shaftCylinder.ToBrep(true, true);
            }

            return parts;
        }

        private static List<Brep> CreateHolderGeometryParts(Holder holder)
        {
            var parts = new List<Brep>();
            if (holder?.Segments == null || holder.Segments.Count == 0) return parts;

            // Segments stack from Z 0, so heights 10 then 15 place the second segment from 10 to
            // 25.
            double currentHeight = 0;
            foreach (var segment in holder.Segments)
            {
                var segmentBasePlane = new Plane(new Point3d(0, 0, currentHeight), Vector3d.ZAxis);

                // Equal diameters within 1e-6 give a capped cylinder. Otherwise a loft between the
                // two circles forms a cone frustum, capped at tolerance 0.001 and left uncapped if
                // capping returns null.
                if (Math.Abs(segment.LowerDiameter - segment.UpperDiameter) < 1e-6)
                {
                    var cylinder = new Cylinder(new Circle(segmentBasePlane, segment.LowerDiameter / 2.0), segment.Height);
                    parts.Add(cylinder.ToBrep(true, true));
                }
                else
                {
                    Circle bottom = new Circle(segmentBasePlane, segment.LowerDiameter / 2.0);
                    var topPlane = new Plane(new Point3d(0, 0, currentHeight + segment.Height), Vector3d.ZAxis);
                    Circle top = new Circle(topPlane, segment.UpperDiameter / 2.0);
                    Brep cone = Brep.CreateFromLoft(new List<Curve> { bottom.ToNurbsCurve(), top.ToNurbsCurve() }, Point3d.Unset, Point3d.Unset, LoftType.Normal, false)[0];
                    cone = cone.CapPlanarHoles(0.001) ?? cone;
                    parts.Add(cone);
                }

                currentHeight += segment.Height;
            }

            return parts;
        }
    }
}
