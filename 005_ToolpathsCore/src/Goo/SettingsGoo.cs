/*
 * Wraps a SettingsData value for Grasshopper. ToString gives a label that depends on which
 * concrete settings type is held.
 */
namespace Toolpaths.Core.Goo;

using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;

public class SettingsGoo : GH_Goo<SettingsData>
{
    public SettingsGoo() { }

    public SettingsGoo(SettingsData settings)
    {
        this.Value = settings;
    }

    public override bool IsValid => this.Value != null;

    public override string TypeName => "MachineSettings";

    public override string TypeDescription => "Global settings for a machine";

    /// <summary>
    /// The new goo refers to the same SettingsData instance, so changes through either goo are seen
    /// by both.
    /// </summary>
    public override IGH_Goo Duplicate() => new SettingsGoo(this.Value);

    public override string ToString()
    {
        if (this.Value is FdmSettingsData f)
            return "FDM Settings";
        if (this.Value is FdmMachineData fm)
            return "FDM Machine";
        if (this.Value is FdmProcessData fpd)
            return "FDM Defaults";
        return "Machine Settings";
    }
}
