namespace Toolpaths.Licensing
{
    /// <summary>
    /// Term of a license.
    /// </summary>
    public enum LicenseType
    {
        /// <summary>Local license key.</summary>
        Local,

        /// <summary>Cloud lease returned by the licensing service.</summary>
        CloudZoo
    }
}
