namespace Toolpaths.Licensing
{
    /// <summary>
    /// How the active license snapshot was produced.
    /// </summary>
    public enum LicenseActivationMode
    {
        /// <summary>No license has been resolved yet.</summary>
        Unknown,

        /// <summary>Cloud-activated lease.</summary>
        CloudZoo,

        /// <summary>Local license key.</summary>
        LocalKey,

        /// <summary>License validation was disabled.</summary>
        Disabled
    }
}
