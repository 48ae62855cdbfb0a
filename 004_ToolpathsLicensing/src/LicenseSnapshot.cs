/*
 * Captures licence state at one moment for change notifications. Each of four products has local
 * full and trial state plus cloud full state. Overall local and cloud feature flags and an
 * optional cloud lease expiry sit alongside them.
 */
using System;

namespace Toolpaths.Licensing
{
    public sealed class FeatureStateSnapshot
    {
        public bool LocalFull { get; set; }

        public DateTime? LocalTrialExpiryUtc { get; set; }

        public bool LocalTrialEnded { get; set; }

        public bool CloudFull { get; set; }
    }

    public sealed class LicenseSnapshot
    {
        public DateTime CapturedAtUtc { get; set; }

        public FeatureFlags ActiveFeatures { get; set; }

        public FeatureFlags CloudFeatures { get; set; }

        public DateTime? CloudLeaseExpiryUtc { get; set; }

        /// <summary>
        /// The four product slots mirror the groups in Entitlements. None is initialised here, so
        /// any of them may be null until assigned.
        /// </summary>
        public FeatureStateSnapshot Fdm { get; set; }

        public FeatureStateSnapshot Cnc { get; set; }

        public FeatureStateSnapshot Private { get; set; }

        public FeatureStateSnapshot Extra2 { get; set; }

        public LicenseInfo LegacyInfo { get; set; }
    }

    public sealed class LicenseChangedEventArgs : EventArgs
    {
        public LicenseChangedEventArgs(LicenseSnapshot snapshot)
        {
            Snapshot = snapshot;
        }

        public LicenseSnapshot Snapshot { get; }
    }
}
