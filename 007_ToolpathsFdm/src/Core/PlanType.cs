namespace Toolpaths.Fdm.Core
{
    /// <summary>
    /// Extrusion plan of a toolpath; the values are the EMode codes of the FDM Toolpath component
    /// (0 Cross-section Area, 1 Auto Width, 2 Auto Ratio, 3 Static, 4 No Extrusion).
    /// </summary>
    public enum PlanType
    {
        Volume = 0,
        Width = 1,
        Ratio = 2,
        Height = 3,
        None = 4
    }
}
