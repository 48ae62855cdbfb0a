/*
 * Holds the decoded fields of a licence: edition flags, issue and expiry times, nonce, version,
 * prefix, holder, trial flag and the raw payload JSON.
 */
using System;

namespace Toolpaths.Licensing;

public sealed class LicenseInfo
{
    public Edition EditionFlags { get; set; } = Edition.None;
    public DateTime ExpiresUtc { get; set; } = DateTime.MinValue;
    public DateTime IssuedAtUtc { get; set; } = DateTime.MinValue;
    public string Nonce { get; set; } = string.Empty;
    public int Version { get; set; } = 0;
    public string Prefix { get; set; } = string.Empty;
    public string RawPayloadJson { get; set; } = string.Empty;
    public bool IsTrial { get; set; } = false;
    public string Holder { get; set; } = string.Empty;
}
