/*
 * Grasshopper parameter carrying ColorSettingsGoo items under Toolpaths > Parameters. Its fixed
 * GUID identifies it in saved documents, and it has no icon.
 */
using System;
using System.Drawing;
using Grasshopper.Kernel;
using Toolpaths.Core.Goo;

namespace Toolpaths.Core.Parameters
{
    public class ColorSettingsParameter : GH_Param<ColorSettingsGoo>
    {
        public ColorSettingsParameter() : base("Color Settings", "Colors", "Color and material settings for simulators", "Toolpaths", "Parameters", GH_ParamAccess.item) { }
        public override Guid ComponentGuid => new Guid("a8b1b3d4-e3e4-4f3d-8c1a-2b3b4b5b6b8e");
        protected override Bitmap Icon => null;
    }
}
