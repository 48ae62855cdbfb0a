/*
 * Builds the one-line license summary shown at startup from a snapshot and license info. Format
 * reads the active and cloud feature masks, treating a missing snapshot as no features, then works
 * out the source label, the feature list and the expiry text separately and joins them. An empty
 * active mask gives "unlicensed", "none" and "n/a".
 */
using System;
using System.Collections.Generic;

namespace Toolpaths.Licensing
{
    public static class StartupLicenseSummaryFormatter
    {
        public static string Format(LicenseSnapshot snapshot, LicenseInfo info)
        {
            var active = snapshot?.ActiveFeatures ?? FeatureFlags.None;
            var cloud = snapshot?.CloudFeatures ?? FeatureFlags.None;
            var source = DetermineSource(active, cloud);
            var features = DescribeFeatures(active);
            var expiry = DescribeExpiry(snapshot, info, active, cloud);

            if (source == "unlicensed")
                return $"unlicensed, enabled: {features}, valid until: {expiry}";

            return $"licensed via {source}, enabled: {features}, valid until: {expiry}";
        }

        private static string DetermineSource(FeatureFlags active, FeatureFlags cloud)
        {
            if (active == FeatureFlags.None)
                return "unlicensed";

            // Active features not granted by the cloud count as coming from a local key; for
            // example active Fdm|Cnc (3) with cloud Cnc (2) leaves Fdm, which gives "local key +
            // cloud zoo". Any non-empty cloud mask counts as a cloud source, whether or not it
            // overlaps the active mask.
            var localOnly = active & ~cloud;
            var usesCloud = cloud != FeatureFlags.None;
            var usesLocal = localOnly != FeatureFlags.None;

            if (usesCloud && usesLocal)
                return "local key + cloud zoo";
            if (usesCloud)
                return "cloud zoo";
            return "local key";
        }

        private static string DescribeFeatures(FeatureFlags flags)
        {
            if (flags == FeatureFlags.None)
                return "none";

            var values = new List<string>();
            // Names are added in fixed bit order and joined with slashes, so a mask of 3 becomes
            // "FDM/CNC".
            if ((flags & FeatureFlags.Fdm) != 0) values.Add("FDM");
            if ((flags & FeatureFlags.Cnc) != 0) values.Add("CNC");
            if ((flags & FeatureFlags.Private) != 0) values.Add("Private");
            if ((flags & FeatureFlags.Extra2) != 0) values.Add("Extra2");

            return string.Join("/", values);
        }

        private static string DescribeExpiry(
            LicenseSnapshot snapshot,
            LicenseInfo info,
            FeatureFlags active,
            FeatureFlags cloud)
        {
            if (active == FeatureFlags.None)
                return "n/a";

            // The info expiry takes priority over the cloud lease; MinValue means unset and falls
            // through, while MaxValue means unlimited.
            if (info != null && info.ExpiresUtc != DateTime.MinValue)
            {
                if (info.ExpiresUtc == DateTime.MaxValue)
                    return "unlimited";

                return ToUtcDisplay(info.ExpiresUtc);
            }

            // Without a usable info expiry, a cloud lease date is shown if there is one;
            // local-only licenses report unlimited.
            if (cloud != FeatureFlags.None)
            {
                if (snapshot?.CloudLeaseExpiryUtc == null)
                    return "unlimited";

                return ToUtcDisplay(snapshot.CloudLeaseExpiryUtc.Value);
            }

            return "unlimited";
        }

        private static string ToUtcDisplay(DateTime value)
        {
            var utc = value.Kind == DateTimeKind.Utc ? value : value.ToUniversalTime();
            return utc.ToString("yyyy-MM-dd HH:mm:ss 'UTC'");
        }
    }
}
