namespace Toolpaths.Fdm.Core
{
    /// <summary>
    /// FDM-owned UI/runtime payload classification.
    /// </summary>
    public enum FdmSimulationPayloadKind
    {
        /// <summary>
        /// First member, so a default-initialized payload kind is a full simulation.
        /// </summary>
        FullSimulation,
        ImmediatePathPreview,
        LightweightSimulationPreview,
    }
}
