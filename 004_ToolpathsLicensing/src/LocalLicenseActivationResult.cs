/*
 * Reports the outcome of a local activation. Its setters are internal, so code outside this
 * assembly can only read the results.
 */
namespace Toolpaths.Licensing;

using System;

public sealed class LocalLicenseActivationResult
{
    public bool Success { get; internal set; }
    public string Message { get; internal set; } = string.Empty;
    public FeatureFlags Features { get; internal set; }
    public bool IsTrial { get; internal set; }
    public DateTime? ExpiryUtc { get; internal set; }
}
