/*
 * Wraps ColorSettings as Grasshopper data. The parameterless constructor supplies a default
 * instance, and the goo counts as valid only while its value is non-null.
 */
using Grasshopper.Kernel.Types;
using Grasshopper.Kernel;

namespace Toolpaths.Core.Goo
{
    public class ColorSettingsGoo : GH_Goo<ColorSettings>
    {
        public ColorSettingsGoo() { Value = new ColorSettings(); }
        public ColorSettingsGoo(ColorSettings settings) { Value = settings; }

        public override bool IsValid => Value != null;
        public override string TypeName => "Color Settings";
        public override string TypeDescription => "Color and material settings for simulators";

        public override IGH_Goo Duplicate() => new ColorSettingsGoo(Value);
        public override string ToString() => "Toolpath Color Settings";
    }
}
