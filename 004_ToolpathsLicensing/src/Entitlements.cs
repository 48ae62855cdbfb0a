/*
 * Holds per-product entitlement state: a full-licence flag, an optional UTC trial expiry and a
 * trial-ended flag for each of four products.
 */
using System;

namespace Toolpaths.Licensing;

internal sealed class Entitlements
{
    public bool FdmFull { get; set; }
    public DateTime? FdmTrialExpiryUtc { get; set; }
    public bool FdmTrialEnded { get; set; }

    public bool CncFull { get; set; }
    public DateTime? CncTrialExpiryUtc { get; set; }
    public bool CncTrialEnded { get; set; }

    public bool PrivateFull { get; set; }
    public DateTime? PrivateTrialExpiryUtc { get; set; }
    public bool PrivateTrialEnded { get; set; }

    public bool Extra2Full { get; set; }
    public DateTime? Extra2TrialExpiryUtc { get; set; }
    public bool Extra2TrialEnded { get; set; }
}
