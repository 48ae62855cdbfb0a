/*
 * Saves the current feature set and cloud-lease expiry to an encrypted file, and later reapplies
 * them to LicenseService. SaveSnapshot serialises a small JSON payload, encrypts it with
 * ProtectedStorage and swaps it in through a temp file. TryApplySnapshot reverses those steps and
 * checks the expiry before applying. A lock serialises reads, writes and deletes of the file
 * within the process. Failures in save, delete and apply are swallowed, and a file that cannot be
 * read is deleted.
 */
using System;
using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace Toolpaths.Licensing
{
    /// <summary>
    /// Persists the last known cloud-lease feature set so licensing can recover after a restart
    /// even when network authorization is temporarily unavailable.
    ///
    /// On Windows the file uses DPAPI (per-user data-protection). On macOS it runs through
    /// <see cref="ProtectedStorage"/>, the native keychain shim.
    /// </summary>
    public static class LicenseSnapshotPersistence
    {
        internal const string SnapshotFileName = "toolpaths.cloudlease.bin";

        /// <summary>
        /// JSON shape stored in the file. Features and CloudFeatures hold FeatureFlags values as
        /// integers, and a null CloudExpiryUtc means no expiry is checked on apply.
        /// </summary>
        private sealed class SnapshotPayload
        {
            public int Version { get; set; } = 1;
            public string Source { get; set; } = string.Empty;
            public int Features { get; set; }
            public int CloudFeatures { get; set; }
            public DateTime? CloudExpiryUtc { get; set; }
            public DateTime SavedAtUtc { get; set; }
        }

        private static string GetSnapshotPath()
        {
            return LicensePaths.GetSnapshotFilePath();
        }

        public static string GetSnapshotPath(string licenseFilePath)
        {
            return GetSnapshotPath();
        }

        /// <summary>
        /// Guards only threads in this process; it does not coordinate with other processes.
        /// </summary>
        private static readonly object FileLock = new object();

        public static void SaveSnapshot(LicenseSnapshot snapshot, string licenseFilePath, string source)
        {
            if (snapshot == null)
                return;

            try
            {
                var filePath = GetSnapshotPath();
                var dir = Path.GetDirectoryName(filePath);
                if (string.IsNullOrEmpty(dir))
                    return;

                // A snapshot with no features is not kept. Any existing file is deleted instead,
                // so a later apply cannot restore features that are no longer active.
                if (snapshot.ActiveFeatures == FeatureFlags.None && snapshot.CloudFeatures == FeatureFlags.None)
                {
                    DeleteSnapshot(licenseFilePath);
                    return;
                }

                Directory.CreateDirectory(dir);

                var payload = new SnapshotPayload
                {
                    Features = (int)snapshot.ActiveFeatures,
                    CloudFeatures = (int)snapshot.CloudFeatures,
                    CloudExpiryUtc = snapshot.CloudLeaseExpiryUtc,
                    SavedAtUtc = DateTime.UtcNow,
                    Source = source ?? string.Empty
                };

                var json = JsonConvert.SerializeObject(payload, Formatting.None);
                var plainBytes = Encoding.UTF8.GetBytes(json);
                var protectedBytes = ProtectedStorage.Protect(plainBytes);

                // The data is written to a temp file first, so a failure during the write leaves
                // the previous snapshot in place.
                var tempPath = filePath + ".tmp";
                lock (FileLock)
                {
                    File.WriteAllBytes(tempPath, protectedBytes);
                    if (File.Exists(filePath))
                        File.Delete(filePath);
                    File.Move(tempPath, filePath);
                }
            }
            catch (Exception)
            {
                // Best effort only.
            }
        }

        public static void DeleteSnapshot(string licenseFilePath)
        {
            try
            {
                var filePath = GetSnapshotPath();
                if (File.Exists(filePath))
                {
                    lock (FileLock)
                    {
                        if (File.Exists(filePath))
                            File.Delete(filePath);
                    }
                }
            }
            catch (Exception)
            {
                // ignore
            }
        }

        public static bool TryApplySnapshot(string licenseFilePath, string reason)
        {
            try
            {
                var filePath = GetSnapshotPath();
                if (!File.Exists(filePath))
                    return false;

                SnapshotPayload? payload;
                lock (FileLock)
                {
                    var protectedBytes = File.ReadAllBytes(filePath);
                    var plainBytes = ProtectedStorage.Unprotect(protectedBytes);
                    var json = Encoding.UTF8.GetString(plainBytes);
                    payload = JsonConvert.DeserializeObject<SnapshotPayload>(json);
                }

                // Example: an empty file unprotects to no bytes, and the empty JSON string
                // deserialises to null. The method then returns false without deleting the file.
                if (payload == null)
                    return false;

                // Cloud features take priority; the active feature set is used only when no cloud
                // features were saved.
                var features = (FeatureFlags)payload.CloudFeatures;
                if (features == FeatureFlags.None)
                    features = (FeatureFlags)payload.Features;

                if (features == FeatureFlags.None)
                    return false;

                // An expired snapshot is rejected but left on disk until a later save or delete
                // replaces it.
                if (payload.CloudExpiryUtc.HasValue && payload.CloudExpiryUtc.Value < DateTime.UtcNow)
                    return false;

                LicenseService.Instance.ApplyCloudLease(features, payload.CloudExpiryUtc);
                return true;
            }
            catch (Exception)
            {
                // Any failure to read, decrypt or parse deletes the file, so the same unreadable
                // snapshot is not tried again on each start.
                try { DeleteSnapshot(licenseFilePath); } catch { }
                return false;
            }
        }
    }
}
