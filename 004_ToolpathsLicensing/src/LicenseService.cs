/*
 * Keeps the process-wide licensing state. It verifies license keys read from a file or pasted by
 * the user, merges them into per-feature entitlements, combines those with a cloud lease, and
 * answers which features are active. Key checks, trial-end marker reads and network time lookups
 * run outside the lock. Their results are then swapped into the shared fields under _gate. Each
 * update path (Clear, ApplyCloudLease, ClearCloudLease, key verification) then syncs trial-end
 * markers, rebuilds the legacy LicenseInfo, builds a snapshot, and raises Changed after releasing
 * the lock. Time checks never go earlier than the last network time seen, and trials found expired
 * are written to the license file so they stay ended.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using Newtonsoft.Json;

namespace Toolpaths.Licensing
{
    public sealed class LicenseService
    {
        /// <summary>
        /// The constructor is private, so this is the only instance and every caller shares its
        /// state.
        /// </summary>
        public static LicenseService Instance { get; } = new LicenseService();

        /// <summary>
        /// Invoked outside the lock with a snapshot built while the lock was held, so handlers
        /// never run while _gate is held.
        /// </summary>
        public event EventHandler<LicenseChangedEventArgs> Changed;

        /// <summary>
        /// Legacy Fdm/Cnc view rebuilt by UpdateLegacyInfoUnsafe; it is always replaced by a new
        /// object, never edited in place.
        /// </summary>
        private LicenseInfo _info = new LicenseInfo();
        /// <summary>
        /// Guards _info, _agg, _lastLicenseFilePath and the cloud lease fields; methods ending in
        /// Unsafe expect the caller to hold it.
        /// </summary>
        private readonly object _gate = new object();
        /// <summary>
        /// Merged local entitlements per feature. VerifyManyAndSet replaces it whole and Clear
        /// resets it, while SyncTrialEndMarkersUnsafe flips its trial-ended flags in place.
        /// </summary>
        private Entitlements _agg = new Entitlements();
        /// <summary>
        /// File that trial-end markers are written to; while null, SyncTrialEndMarkersUnsafe writes
        /// nothing.
        /// </summary>
        private string _lastLicenseFilePath = null;
        /// <summary>
        /// Latest network time obtained; TryUpdateTrustedNetworkTime only moves it forward, and
        /// GetTrustedUtcNow uses it as a floor for the clock.
        /// </summary>
        private DateTime? _lastTrustedNetworkUtc;
        private FeatureFlags _cloudFeatsFull = FeatureFlags.None;
        /// <summary>
        /// Null means the lease never expires, not that there is no lease; _cloudFeatsFull alone
        /// decides whether a lease exists.
        /// </summary>
        private DateTime? _cloudLeaseExpiryUtc;

        private LicenseService() { }

        /// <summary>
        /// Markers are synced first, so the legacy info and snapshot show trials that just expired
        /// as ended. A read can therefore write trial-end markers to the license file.
        /// </summary>
        public LicenseSnapshot GetSnapshot()
        {
            lock (_gate)
            {
                var now = GetTrustedUtcNow();
                SyncTrialEndMarkersUnsafe(now);
                UpdateLegacyInfoUnsafe(now);
                return BuildSnapshotUnsafe(now);
            }
        }

        public bool IsLicensed(Edition edition)
        {
            // Edition.None is always licensed, and any edition not handled below is refused.
            if (edition == Edition.None) return true;

            lock (_gate)
            {
                var now = GetTrustedUtcNow();
                SyncTrialEndMarkersUnsafe(now);
                var active = GetActiveFeaturesUnsafe(now);

                if (edition == Edition.Fdm) return (active & FeatureFlags.Fdm) != 0;
                if (edition == Edition.Cnc) return (active & FeatureFlags.Cnc) != 0;

                // All needs both Fdm and Cnc active, from any mix of local keys and cloud lease.
                if (edition == Edition.All)
                    return (active & (FeatureFlags.Fdm | FeatureFlags.Cnc)) == (FeatureFlags.Fdm | FeatureFlags.Cnc);

                return false;
            }
        }

        public bool IsFeatureEnabled(FeatureFlags feature)
        {
            // A value with several bits needs every bit active: asking for Fdm|Cnc with only Fdm
            // active gives Fdm != Fdm|Cnc, so false.
            if (feature == FeatureFlags.None) return false;

            lock (_gate)
            {
                var now = GetTrustedUtcNow();
                SyncTrialEndMarkersUnsafe(now);
                var active = GetActiveFeaturesUnsafe(now);
                return (active & feature) == feature;
            }
        }

        public LicenseInfo GetInfo()
        {
            // Returns the object currently held; later updates assign a new LicenseInfo rather
            // than changing this one.
            lock (_gate) return _info;
        }

        /// <summary>
        /// Passes no file path, so no trial markers are persisted and _lastLicenseFilePath keeps
        /// its previous value. The aggregate is replaced by what this single key grants, dropping
        /// entitlements from keys loaded earlier.
        /// </summary>
        public bool VerifyAndSet(string keyString, out string status)
            => VerifyManyAndSet(new[] { keyString }, null, out status);

        /// <summary>
        /// Checks the candidate on its own before touching the file: normalize, verify against the
        /// required major, reject Cloud Zoo keys, and reject trials already marked ended. Only then
        /// is the key installed and the whole file re-verified. Success also needs at least one of
        /// the candidate's features to be active afterwards.
        /// </summary>
        public bool TryActivateLocalKey(string filePath, string candidateKey, int requiredMajor,
            out LocalLicenseActivationResult result)
        {
            result = new LocalLicenseActivationResult();
            if (!LicenseIO.TryNormalizeKey(candidateKey, out var normalizedKey, out var normalizeError))
            {
                result.Message = normalizeError;
                return false;
            }

            if (!LicenseVerifier.TryVerifyKeyEx(normalizedKey, requiredMajor, out var candidate, out var candidateErrors))
            {
                result.Message = FormatCandidateError(candidateErrors);
                return false;
            }

            if (candidate.Type == LicenseType.CloudZoo)
            {
                result.Message = "This key is managed by Cloud Zoo. Select Rhino account instead.";
                return false;
            }

            // Full keys skip this check. A trial for Fdm|Cnc where only Cnc is marked ended gives
            // ended = Cnc and is still refused.
            if (!candidate.IsFull)
            {
                var ended = LicenseIO.ReadTrialEndedFlags(filePath) & candidate.Features;
                if (ended != FeatureFlags.None)
                {
                    result.Message = "The local trial for this product has already ended on this computer.";
                    return false;
                }
            }

            // Overwrite only after the same verifier accepted the exact candidate.
            if (!LicenseIO.TryInstallValidatedKey(filePath, normalizedKey, out var installError))
            {
                result.Message = "Could not save the license key: " + installError;
                return false;
            }

            // Re-reads every key in the file, so the resulting state reflects all installed keys
            // and not just the new one.
            if (!VerifyFromFileAndSet(filePath, requiredMajor, out var verifyStatus))
            {
                result.Message = string.IsNullOrWhiteSpace(verifyStatus)
                    ? "The license key was valid but could not be activated."
                    : verifyStatus;
                return false;
            }

            var snapshot = GetSnapshot();
            // Reports only the candidate's own features that ended up active. Example: candidate
            // Fdm|Cnc with active Fdm|Private yields Fdm.
            var activeFeatures = snapshot.ActiveFeatures & candidate.Features;
            if (activeFeatures == FeatureFlags.None)
            {
                result.Message = "The license key was valid, but it did not enable any available TOOLPATHS features.";
                return false;
            }

            result.Success = true;
            result.Features = activeFeatures;
            result.IsTrial = !candidate.IsFull;
            result.ExpiryUtc = candidate.ExpiryUtc;
            result.Message = FormatActivationSuccess(result);
            return true;
        }

        /// <summary>
        /// A first pass checks which installed keys verify as Local and collects their features,
        /// whether any is full, and the latest expiry. VerifyManyAndSet then commits all keys.
        /// Unlike TryActivateLocalKey, no saved snapshot is tried when verification fails.
        /// </summary>
        public bool TryActivateInstalledLocalKeys(string filePath, int requiredMajor, out LocalLicenseActivationResult result)
        {
            result = new LocalLicenseActivationResult();
            var keys = LicenseIO.ReadAllKeys(filePath);
            if (keys.Count == 0)
            {
                result.Message = "No installed local license was found.";
                return false;
            }

            var candidateFeatures = FeatureFlags.None;
            var hasLocalCandidate = false;
            DateTime? candidateExpiry = null;
            var candidateErrors = new List<string>();

            foreach (var key in keys)
            {
                if (!LicenseVerifier.TryVerifyKeyEx(key, requiredMajor, out var info, out var errors))
                {
                    candidateErrors.AddRange(errors);
                    continue;
                }

                // Cloud Zoo and any other non-Local type are skipped here, and their errors are
                // not collected.
                if (info.Type != LicenseType.Local) continue;

                candidateFeatures |= info.Features;
                // IsTrial is false as soon as one local key is full, even if other features come
                // only from trials.
                hasLocalCandidate |= info.IsFull;
                // Keeps the latest expiry: keys expiring on the 10th and the 20th give the 20th,
                // and keys without expiry leave it unchanged.
                if (info.ExpiryUtc.HasValue && (!candidateExpiry.HasValue || info.ExpiryUtc.Value > candidateExpiry.Value))
                    candidateExpiry = info.ExpiryUtc;
            }

            // Reached when no key verified as Local. If every key was skipped as non-local, the
            // error list is empty and the generic message is used.
            if (candidateFeatures == FeatureFlags.None)
            {
                result.Message = FormatCandidateError(candidateErrors);
                return false;
            }

            if (!VerifyManyAndSet(keys, requiredMajor, out var status, filePath))
            {
                result.Message = string.IsNullOrWhiteSpace(status)
                    ? "The installed local license is not valid."
                    : status;
                return false;
            }

            var snapshot = GetSnapshot();
            // Trials already marked ended are not active, so an intersection of None means every
            // local feature found has ended.
            var activeFeatures = snapshot.ActiveFeatures & candidateFeatures;
            if (activeFeatures == FeatureFlags.None)
            {
                result.Message = "The installed local trial has ended.";
                return false;
            }

            result.Success = true;
            result.Features = activeFeatures;
            result.IsTrial = !hasLocalCandidate;
            result.ExpiryUtc = candidateExpiry;
            result.Message = FormatActivationSuccess(result);
            return true;
        }

        /// <summary>
        /// Maps verifier error text to a user message by keyword, and the first match in this order
        /// wins. Errors are joined with spaces, so text containing both "expired" and "signature"
        /// gets the expired message. Text about the major version is returned unchanged, and null
        /// or empty input gets the generic message.
        /// </summary>
        private static string FormatCandidateError(List<string> errors)
        {
            var text = errors == null ? string.Empty : string.Join(" ", errors);
            if (text.IndexOf("expired", StringComparison.OrdinalIgnoreCase) >= 0)
                return "This license key has expired.";
            if (text.IndexOf("not yet valid", StringComparison.OrdinalIgnoreCase) >= 0)
                return "This license key is not valid yet.";
            if (text.IndexOf("major", StringComparison.OrdinalIgnoreCase) >= 0)
                return text;
            if (text.IndexOf("signature", StringComparison.OrdinalIgnoreCase) >= 0 ||
                text.IndexOf("payload", StringComparison.OrdinalIgnoreCase) >= 0 ||
                text.IndexOf("Base64", StringComparison.OrdinalIgnoreCase) >= 0)
                return "This license key is not valid. Check that the complete key was pasted.";
            return string.IsNullOrWhiteSpace(text) ? "This license key is not valid." : text;
        }

        /// <summary>
        /// Example: a trial enabling Fdm with an expiry yields "Trial activated. Enabled: Fdm;
        /// valid until " plus the expiry in local time as a short date. Without an expiry, the
        /// "valid until" part is left out.
        /// </summary>
        private static string FormatActivationSuccess(LocalLicenseActivationResult result)
        {
            var kind = result.IsTrial ? "Trial activated" : "License activated";
            var expiry = result.ExpiryUtc.HasValue
                ? $"; valid until {result.ExpiryUtc.Value.ToLocalTime().ToString("d", CultureInfo.CurrentCulture)}"
                : string.Empty;
            return string.Format(CultureInfo.CurrentCulture,
                "{0}. Enabled: {1}{2}.", kind, result.Features, expiry);
        }

        /// <summary>
        /// With no keys, or when verification fails, this tries to apply a saved snapshot and
        /// reports success if that works. On the failure path VerifyManyAndSet has already replaced
        /// local entitlements with an empty set before the snapshot is applied.
        /// </summary>
        public bool VerifyFromFileAndSet(string filePath, out string status)
        {
            var keys = LicenseIO.ReadAllKeys(filePath);
            if (keys == null || keys.Count == 0)
            {
                if (LicenseSnapshotPersistence.TryApplySnapshot(filePath, "verify-nokey"))
                {
                    status = "Loaded cloud snapshot.";
                    ToolpathsDebugLog.Write($"VerifyFromFileAndSet: No keys, snapshot applied from {filePath}.");
                    return true;
                }

                status = "No license key found.";
                ToolpathsDebugLog.Write($"VerifyFromFileAndSet: No keys and no snapshot at {filePath}.");
                return false;
            }

            var ok = VerifyManyAndSet(keys, null, out status, filePath);
            if (!ok)
            {
                if (LicenseSnapshotPersistence.TryApplySnapshot(filePath, "verify-fallback"))
                {
                    var msg = "Loaded cloud snapshot.";
                    // The verifier notes are kept in front, for example "<errors> | Loaded cloud
                    // snapshot.".
                    status = string.IsNullOrEmpty(status) ? msg : status + " | " + msg;
                    ToolpathsDebugLog.Write($"VerifyFromFileAndSet fallback snapshot applied for {filePath}.");
                    return true;
                }
            }

            ToolpathsDebugLog.Write($"VerifyFromFileAndSet result={ok} status={status} path={filePath}.");
            return ok;
        }

        /// <summary>
        /// Same flow as the overload above, but keys must match requiredMajor; distinct reason tags
        /// and log text tell the two paths apart.
        /// </summary>
        public bool VerifyFromFileAndSet(string filePath, int requiredMajor, out string status)
        {
            var keys = LicenseIO.ReadAllKeys(filePath);
            if (keys == null || keys.Count == 0)
            {
                if (LicenseSnapshotPersistence.TryApplySnapshot(filePath, "verify-nokey-major"))
                {
                    status = "Loaded cloud snapshot.";
                    ToolpathsDebugLog.Write($"VerifyFromFileAndSet(major) no keys -> snapshot applied {filePath}.");
                    return true;
                }

                status = "No license key found.";
                ToolpathsDebugLog.Write($"VerifyFromFileAndSet(major) no keys and no snapshot {filePath}.");
                return false;
            }

            var ok = VerifyManyAndSet(keys, requiredMajor, out status, filePath);
            if (!ok)
            {
                if (LicenseSnapshotPersistence.TryApplySnapshot(filePath, "verify-major-fallback"))
                {
                    var msg = "Loaded cloud snapshot.";
                    status = string.IsNullOrEmpty(status) ? msg : status + " | " + msg;
                    ToolpathsDebugLog.Write($"VerifyFromFileAndSet(major) fallback snapshot applied for {filePath}.");
                    return true;
                }
            }

            ToolpathsDebugLog.Write($"VerifyFromFileAndSet(major) result={ok} status={status} path={filePath}.");
            return ok;
        }

        /// <summary>
        /// Resets only local entitlements and the marker file path; the cloud lease and the last
        /// network time stay. With the path cleared, later syncs write no markers.
        /// </summary>
        public void Clear()
        {
            LicenseSnapshot snapshot = null;
            EventHandler<LicenseChangedEventArgs> handler = null;

            lock (_gate)
            {
                _agg = new Entitlements();
                _info = new LicenseInfo();
                _lastLicenseFilePath = null;
                var now = GetTrustedUtcNow();
                SyncTrialEndMarkersUnsafe(now);
                UpdateLegacyInfoUnsafe(now);
                snapshot = BuildSnapshotUnsafe(now);
                handler = Changed;
            }

            handler?.Invoke(this, new LicenseChangedEventArgs(snapshot));
        }

        /// <summary>
        /// Features are masked to the four known flags, and the expiry is converted to UTC; a null
        /// expiry gives a lease that never expires.
        /// </summary>
        public void ApplyCloudLease(FeatureFlags features, DateTime? leaseExpiryUtc)
        {
            LicenseSnapshot snapshot = null;
            EventHandler<LicenseChangedEventArgs> handler = null;

            lock (_gate)
            {
                _cloudFeatsFull = NormalizeCloudFeatures(features);
                _cloudLeaseExpiryUtc = NormalizeUtc(leaseExpiryUtc);
                var now = GetTrustedUtcNow();
                SyncTrialEndMarkersUnsafe(now);
                UpdateLegacyInfoUnsafe(now);
                snapshot = BuildSnapshotUnsafe(now);
                handler = Changed;
            }

            handler?.Invoke(this, new LicenseChangedEventArgs(snapshot));
        }

        /// <summary>
        /// Removing the lease leaves local key entitlements untouched.
        /// </summary>
        public void ClearCloudLease()
        {
            LicenseSnapshot snapshot = null;
            EventHandler<LicenseChangedEventArgs> handler = null;

            lock (_gate)
            {
                _cloudFeatsFull = FeatureFlags.None;
                _cloudLeaseExpiryUtc = null;
                var now = GetTrustedUtcNow();
                SyncTrialEndMarkersUnsafe(now);
                UpdateLegacyInfoUnsafe(now);
                snapshot = BuildSnapshotUnsafe(now);
                handler = Changed;
            }

            handler?.Invoke(this, new LicenseChangedEventArgs(snapshot));
        }

        /// <summary>
        /// Builds a fresh aggregate without the lock: it is seeded with trial-ended flags from the
        /// file, then each accepted non-Cloud-Zoo key is merged in. It may block on network time
        /// queries, persists newly expired trials, and only then swaps the result in. State is
        /// replaced even when no key is valid, and the return value says whether any key was
        /// accepted.
        /// </summary>
        private bool VerifyManyAndSet(IEnumerable<string> keys, int? requiredMajor, out string status, string licenseFilePath = null)
        {
            var notes = new List<string>();
            var anyValid = false;

            var newAgg = new Entitlements();
            // Seeding before merging keys means a trial key cannot bring back a feature already
            // marked ended.
            var ended = LicenseIO.ReadTrialEndedFlags(licenseFilePath);
            newAgg.FdmTrialEnded = (ended & FeatureFlags.Fdm) != 0;
            newAgg.CncTrialEnded = (ended & FeatureFlags.Cnc) != 0;
            newAgg.PrivateTrialEnded = (ended & FeatureFlags.Private) != 0;
            newAgg.Extra2TrialEnded = (ended & FeatureFlags.Extra2) != 0;

            foreach (var s in keys)
            {
                if (LicenseVerifier.TryVerifyKeyEx(s, requiredMajor, out var info, out var errs))
                {
                    // Cloud Zoo keys are activated only through cloud sign-in flow.
                    if (info.Type == LicenseType.CloudZoo)
                    {
                        notes.Add("Cloud Zoo licenses cannot be activated from local file. Remove license file and authenticate via Cloud Zoo.");
                        continue;
                    }

                    anyValid = true;
                    Apply(newAgg, info);
                    notes.Add($"OK[{info.SchemaVersion}] {info.Features} (type={info.Type})");
                }
                else
                {
                    notes.Add(string.Join(", ", errs));
                }
            }

            // Runs outside the lock, so blocking network timeouts do not stall readers; the result
            // is null if no network time was ever obtained.
            var trustedNowNullable = TryUpdateTrustedNetworkTime();

            // If trial period ended, remember that on this machine (persist to license file)
            if (!string.IsNullOrEmpty(licenseFilePath))
            {
                // Each feature's ended flag stays true once set, and otherwise becomes true when
                // its trial expiry has passed by network time, or by local UTC if there is none.
                newAgg.FdmTrialEnded = TryPersistTrialEndedIfExpired(licenseFilePath, FeatureFlags.Fdm, newAgg.FdmFull, newAgg.FdmTrialExpiryUtc, newAgg.FdmTrialEnded, trustedNowNullable);
                newAgg.CncTrialEnded = TryPersistTrialEndedIfExpired(licenseFilePath, FeatureFlags.Cnc, newAgg.CncFull, newAgg.CncTrialExpiryUtc, newAgg.CncTrialEnded, trustedNowNullable);
                newAgg.PrivateTrialEnded = TryPersistTrialEndedIfExpired(licenseFilePath, FeatureFlags.Private, newAgg.PrivateFull, newAgg.PrivateTrialExpiryUtc, newAgg.PrivateTrialEnded, trustedNowNullable);
                newAgg.Extra2TrialEnded = TryPersistTrialEndedIfExpired(licenseFilePath, FeatureFlags.Extra2, newAgg.Extra2Full, newAgg.Extra2TrialExpiryUtc, newAgg.Extra2TrialEnded, trustedNowNullable);
            }

            LicenseSnapshot snapshot = null;
            EventHandler<LicenseChangedEventArgs> handler = null;

            lock (_gate)
            {
                _agg = newAgg;
                // A call without a path keeps the previous path, so later syncs still write
                // markers to the earlier file.
                if (!string.IsNullOrEmpty(licenseFilePath)) _lastLicenseFilePath = licenseFilePath;
                var now = GetTrustedUtcNow();
                SyncTrialEndMarkersUnsafe(now);
                UpdateLegacyInfoUnsafe(now);
                snapshot = BuildSnapshotUnsafe(now);
                handler = Changed;
            }

            handler?.Invoke(this, new LicenseChangedEventArgs(snapshot));

            status = string.Join(" | ", notes);
            return anyValid;
        }

        /// <summary>
        /// Acts as a floor rather than a clock: if the local clock is set back before the last
        /// network time, that network value is returned. The stored network value does not advance
        /// with elapsed time.
        /// </summary>
        private DateTime GetTrustedUtcNow()
        {
            var now = DateTime.UtcNow;
            if (_lastTrustedNetworkUtc.HasValue && _lastTrustedNetworkUtc.Value > now)
                return _lastTrustedNetworkUtc.Value;
            return now;
        }

        /// <summary>
        /// Tries SNTP first and HTTP Date headers second, keeping the later of the new reading and
        /// the stored one. On total failure it returns the previous value, which may be null.
        /// </summary>
        private DateTime? TryUpdateTrustedNetworkTime()
        {
            try
            {
                var ntpUtc = QuerySntpTime(new[] { "time.windows.com", "pool.ntp.org" }, 1500);
                if (!ntpUtc.HasValue)
                {
                    ntpUtc = QueryHttpDate(new[] { "https://www.microsoft.com", "https://www.google.com/generate_204" }, 1500);
                }

                if (ntpUtc.HasValue)
                {
                    if (!_lastTrustedNetworkUtc.HasValue || ntpUtc.Value > _lastTrustedNetworkUtc.Value)
                        _lastTrustedNetworkUtc = ntpUtc.Value;
                    return _lastTrustedNetworkUtc;
                }
            }
            catch
            {
                // Ignore network time errors and keep local UTC fallback.
            }
            return _lastTrustedNetworkUtc;
        }

        /// <summary>
        /// Tries each host in turn with the given send and receive timeouts; the first usable reply
        /// wins, and short replies or errors move on to the next host.
        /// </summary>
        private static DateTime? QuerySntpTime(string[] hosts, int timeoutMs)
        {
            foreach (var host in hosts)
            {
                try
                {
                    using (var client = new UdpClient())
                    {
                        client.Client.ReceiveTimeout = timeoutMs;
                        client.Client.SendTimeout = timeoutMs;
                        client.Connect(host, 123);

                        var ntpData = new byte[48];
                        // Only the first header byte is set; the rest of the 48-byte request stays
                        // zero.
                        ntpData[0] = 0x1B;
                        client.Send(ntpData, ntpData.Length);

                        var remote = new IPEndPoint(IPAddress.Any, 0);
                        var response = client.Receive(ref remote);
                        if (response == null || response.Length < 48)
                            continue;

                        // Reads the 32-bit big-endian seconds count at offset 40 of the reply,
                        // counted from the 1900 epoch; the fractional part is ignored.
                        ulong seconds = ((ulong)response[40] << 24) | ((ulong)response[41] << 16) |
                                        ((ulong)response[42] << 8) | (ulong)response[43];
                        var epoch = new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                        var utc = epoch.AddSeconds(seconds);
                        return utc;
                    }
                }
                catch
                {
                    // Try the next host.
                }
            }

            return null;
        }

        /// <summary>
        /// Sends a synchronous HEAD request to each URL and returns the first Date header that
        /// parses, read as UTC. The status code is not checked, so any response with a Date header
        /// counts.
        /// </summary>
        private static DateTime? QueryHttpDate(string[] urls, int timeoutMs)
        {
            foreach (var url in urls)
            {
                try
                {
                    using (var http = new HttpClient { Timeout = TimeSpan.FromMilliseconds(timeoutMs) })
                    using (var req = new HttpRequestMessage(HttpMethod.Head, url))
                    using (var res = http.Send(req))
                    {
                        if (res.Headers.TryGetValues("Date", out var values))
                        {
                            foreach (var value in values)
                            {
                                if (DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsed))
                                    return parsed.ToUniversalTime();
                            }
                        }
                    }
                }
                catch
                {
                    // Try the next URL.
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the new ended flag. Already ended stays true, a full license or a trial without
        /// expiry stays false, and a passed expiry writes the marker with the time used and returns
        /// true.
        /// </summary>
        private static bool TryPersistTrialEndedIfExpired(string filePath, FeatureFlags feature, bool isFull, DateTime? trialExpiryUtc, bool alreadyEnded, DateTime? trustedNow)
        {
            if (alreadyEnded) return true;
            if (isFull) return false;
            if (!trialExpiryUtc.HasValue) return false;
            var now = trustedNow ?? DateTime.UtcNow;
            if (now > trialExpiryUtc.Value)
            {
                LicenseIO.TryMarkTrialEnded(filePath, feature, now);
                return true;
            }
            return false;
        }

        private static DateTime Max(DateTime a, DateTime b) => a > b ? a : b;

        /// <summary>
        /// A full key marks the feature full, and after that trial expiries for it are no longer
        /// merged. Trial keys keep the latest expiry, so two Fdm trials keep the later date, while
        /// a trial key without expiry adds nothing.
        /// </summary>
        private static void Apply(Entitlements agg, LicenseVerifier.SingleKeyInfo info)
        {
            var full = info.IsFull;
            var exp = info.ExpiryUtc;
            var f = info.Features;

            if ((f & FeatureFlags.Fdm) != 0)
            {
                if (full) agg.FdmFull = true;
                else if (!agg.FdmFull && exp.HasValue) agg.FdmTrialExpiryUtc = MaxNullable(agg.FdmTrialExpiryUtc, exp);
            }

            if ((f & FeatureFlags.Cnc) != 0)
            {
                if (full) agg.CncFull = true;
                else if (!agg.CncFull && exp.HasValue) agg.CncTrialExpiryUtc = MaxNullable(agg.CncTrialExpiryUtc, exp);
            }

            if ((f & FeatureFlags.Private) != 0)
            {
                if (full) agg.PrivateFull = true;
                else if (!agg.PrivateFull && exp.HasValue) agg.PrivateTrialExpiryUtc = MaxNullable(agg.PrivateTrialExpiryUtc, exp);
            }

            if ((f & FeatureFlags.Extra2) != 0)
            {
                if (full) agg.Extra2Full = true;
                else if (!agg.Extra2Full && exp.HasValue) agg.Extra2TrialExpiryUtc = MaxNullable(agg.Extra2TrialExpiryUtc, exp);
            }
        }

        /// <summary>
        /// A null on either side yields the other value, so two nulls give null.
        /// </summary>
        private static DateTime? MaxNullable(DateTime? a, DateTime? b)
        {
            if (!a.HasValue) return b;
            if (!b.HasValue) return a;
            return a.Value > b.Value ? a : b;
        }

        /// <summary>
        /// A feature is active if the unexpired cloud lease grants it or the local aggregate grants
        /// it.
        /// </summary>
        private FeatureFlags GetActiveFeaturesUnsafe(DateTime now)
        {
            var active = GetActiveCloudFeaturesUnsafe(now);

            if (IsLocalFeatureActive(_agg.FdmFull, _agg.FdmTrialExpiryUtc, _agg.FdmTrialEnded, now))
                active |= FeatureFlags.Fdm;
            if (IsLocalFeatureActive(_agg.CncFull, _agg.CncTrialExpiryUtc, _agg.CncTrialEnded, now))
                active |= FeatureFlags.Cnc;
            if (IsLocalFeatureActive(_agg.PrivateFull, _agg.PrivateTrialExpiryUtc, _agg.PrivateTrialEnded, now))
                active |= FeatureFlags.Private;
            if (IsLocalFeatureActive(_agg.Extra2Full, _agg.Extra2TrialExpiryUtc, _agg.Extra2TrialEnded, now))
                active |= FeatureFlags.Extra2;

            return active;
        }

        /// <summary>
        /// The lease counts through its expiry instant itself, since only an expiry strictly before
        /// now removes it.
        /// </summary>
        private FeatureFlags GetActiveCloudFeaturesUnsafe(DateTime now)
        {
            if (_cloudFeatsFull == FeatureFlags.None)
                return FeatureFlags.None;

            if (_cloudLeaseExpiryUtc.HasValue && _cloudLeaseExpiryUtc.Value < now)
                return FeatureFlags.None;

            return _cloudFeatsFull;
        }

        /// <summary>
        /// Sets an in-memory ended flag only when the file write reports success, so a failed write
        /// is tried again on the next call. Full features and trials without expiry are never
        /// marked.
        /// </summary>
        private void SyncTrialEndMarkersUnsafe(DateTime now)
        {
            if (string.IsNullOrEmpty(_lastLicenseFilePath)) return;

            if (!_agg.FdmFull && _agg.FdmTrialExpiryUtc.HasValue && now > _agg.FdmTrialExpiryUtc.Value && !_agg.FdmTrialEnded)
            {
                if (LicenseIO.TryMarkTrialEnded(_lastLicenseFilePath, FeatureFlags.Fdm, now))
                    _agg.FdmTrialEnded = true;
            }

            if (!_agg.CncFull && _agg.CncTrialExpiryUtc.HasValue && now > _agg.CncTrialExpiryUtc.Value && !_agg.CncTrialEnded)
            {
                if (LicenseIO.TryMarkTrialEnded(_lastLicenseFilePath, FeatureFlags.Cnc, now))
                    _agg.CncTrialEnded = true;
            }

            if (!_agg.PrivateFull && _agg.PrivateTrialExpiryUtc.HasValue && now > _agg.PrivateTrialExpiryUtc.Value && !_agg.PrivateTrialEnded)
            {
                if (LicenseIO.TryMarkTrialEnded(_lastLicenseFilePath, FeatureFlags.Private, now))
                    _agg.PrivateTrialEnded = true;
            }

            if (!_agg.Extra2Full && _agg.Extra2TrialExpiryUtc.HasValue && now > _agg.Extra2TrialExpiryUtc.Value && !_agg.Extra2TrialEnded)
            {
                if (LicenseIO.TryMarkTrialEnded(_lastLicenseFilePath, FeatureFlags.Extra2, now))
                    _agg.Extra2TrialEnded = true;
            }
        }

        /// <summary>
        /// CloudFeatures holds only an unexpired lease, while CloudLeaseExpiryUtc is reported even
        /// when it has passed.
        /// </summary>
        private LicenseSnapshot BuildSnapshotUnsafe(DateTime now)
        {
            var activeCloud = GetActiveCloudFeaturesUnsafe(now);

            return new LicenseSnapshot
            {
                CapturedAtUtc = now,
                ActiveFeatures = GetActiveFeaturesUnsafe(now),
                CloudFeatures = activeCloud,
                CloudLeaseExpiryUtc = _cloudLeaseExpiryUtc,
                Fdm = CreateFeatureSnapshotUnsafe(_agg.FdmFull, _agg.FdmTrialExpiryUtc, _agg.FdmTrialEnded, FeatureFlags.Fdm, activeCloud),
                Cnc = CreateFeatureSnapshotUnsafe(_agg.CncFull, _agg.CncTrialExpiryUtc, _agg.CncTrialEnded, FeatureFlags.Cnc, activeCloud),
                Private = CreateFeatureSnapshotUnsafe(_agg.PrivateFull, _agg.PrivateTrialExpiryUtc, _agg.PrivateTrialEnded, FeatureFlags.Private, activeCloud),
                Extra2 = CreateFeatureSnapshotUnsafe(_agg.Extra2Full, _agg.Extra2TrialExpiryUtc, _agg.Extra2TrialEnded, FeatureFlags.Extra2, activeCloud),
                LegacyInfo = CloneLicenseInfoUnsafe()
            };
        }

        private FeatureStateSnapshot CreateFeatureSnapshotUnsafe(bool localFull, DateTime? localTrialExpiryUtc, bool localTrialEnded, FeatureFlags feature, FeatureFlags activeCloud)
        {
            return new FeatureStateSnapshot
            {
                LocalFull = localFull,
                LocalTrialExpiryUtc = localTrialExpiryUtc,
                LocalTrialEnded = localTrialEnded,
                CloudFull = (activeCloud & feature) != 0
            };
        }

        /// <summary>
        /// Field-by-field copy, so changes to the snapshot's LegacyInfo do not reach _info.
        /// UpdateLegacyInfoUnsafe sets only EditionFlags and ExpiresUtc, so the other fields keep
        /// their defaults.
        /// </summary>
        private LicenseInfo CloneLicenseInfoUnsafe()
        {
            return new LicenseInfo
            {
                EditionFlags = _info.EditionFlags,
                ExpiresUtc = _info.ExpiresUtc,
                IssuedAtUtc = _info.IssuedAtUtc,
                Nonce = _info.Nonce,
                Version = _info.Version,
                Prefix = _info.Prefix,
                RawPayloadJson = _info.RawPayloadJson,
                IsTrial = _info.IsTrial,
                Holder = _info.Holder
            };
        }

        /// <summary>
        /// Covers only Fdm and Cnc. ExpiresUtc stays DateTime.MinValue when neither is granted, and
        /// becomes DateTime.MaxValue when either is full or comes from a lease without expiry.
        /// </summary>
        private void UpdateLegacyInfoUnsafe(DateTime now)
        {
            Edition flags = Edition.None;
            DateTime maxExp = DateTime.MinValue;

            var activeCloud = GetActiveCloudFeaturesUnsafe(now);

            UpdateLegacyForFeature(ref flags, ref maxExp, FeatureFlags.Fdm, Edition.Fdm, _agg.FdmFull, _agg.FdmTrialExpiryUtc, _agg.FdmTrialEnded, now, activeCloud);
            UpdateLegacyForFeature(ref flags, ref maxExp, FeatureFlags.Cnc, Edition.Cnc, _agg.CncFull, _agg.CncTrialExpiryUtc, _agg.CncTrialEnded, now, activeCloud);

            _info = new LicenseInfo
            {
                EditionFlags = flags,
                ExpiresUtc = maxExp
            };
        }

        /// <summary>
        /// maxExp is shared across features, so the result is the latest expiry over Fdm and Cnc.
        /// An active cloud lease contributes its expiry, or MaxValue if it has none, and a full
        /// local key forces MaxValue. An unexpired trial adds its own expiry, so a lease ending at
        /// T1 with a trial ending at a later T2 gives T2, and MaxValue stays once set.
        /// </summary>
        private void UpdateLegacyForFeature(ref Edition flags, ref DateTime maxExp, FeatureFlags feature, Edition editionFlag,
            bool localFull, DateTime? localTrialExpiryUtc, bool localTrialEnded, DateTime now, FeatureFlags activeCloud)
        {
            var hasCloud = false;
            if ((activeCloud & feature) != 0)
            {
                flags |= editionFlag;
                hasCloud = true;
                maxExp = _cloudLeaseExpiryUtc.HasValue ? Max(maxExp, _cloudLeaseExpiryUtc.Value) : DateTime.MaxValue;
            }

            if (localFull)
            {
                flags |= editionFlag;
                hasCloud = true;
                maxExp = DateTime.MaxValue;
            }
            else if (!localTrialEnded && localTrialExpiryUtc.HasValue && now <= localTrialExpiryUtc.Value)
            {
                flags |= editionFlag;
                maxExp = Max(maxExp, localTrialExpiryUtc.Value);
            }
            else if (!hasCloud && ((flags & editionFlag) != 0) && maxExp == DateTime.MinValue)
            {
                maxExp = DateTime.MinValue;
            }
        }

        /// <summary>
        /// Full overrides an ended marker, a trial is active through its expiry instant inclusive,
        /// and a trial without expiry is never active.
        /// </summary>
        private static bool IsLocalFeatureActive(bool localFull, DateTime? localTrialExpiryUtc, bool localTrialEnded, DateTime now)
        {
            if (localFull)
                return true;

            if (localTrialEnded)
                return false;

            if (!localTrialExpiryUtc.HasValue)
                return false;

            return now <= localTrialExpiryUtc.Value;
        }

        private static FeatureFlags NormalizeCloudFeatures(FeatureFlags features)
        {
            return features & (FeatureFlags.Fdm | FeatureFlags.Cnc | FeatureFlags.Private | FeatureFlags.Extra2);
        }

        /// <summary>
        /// Local times are converted to UTC, while Unspecified values are relabelled as UTC without
        /// shifting the clock value.
        /// </summary>
        private static DateTime? NormalizeUtc(DateTime? value)
        {
            if (!value.HasValue)
                return null;
            var v = value.Value;
            if (v.Kind == DateTimeKind.Utc)
                return v;
            if (v.Kind == DateTimeKind.Local)
                return v.ToUniversalTime();
            return DateTime.SpecifyKind(v, DateTimeKind.Utc);
        }
    }
}
