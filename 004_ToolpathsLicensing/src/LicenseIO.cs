/*
 * Reads and writes the plain-text license file, where each non-blank line is either a license key
 * or a '# TRIAL_ENDED <type> <timestamp>' marker. The default and per-assembly paths both resolve
 * to the shared location from LicensePaths. GetLicensePathForAssembly first moves a license left
 * beside the plugin assembly into that location. Key lines are trimmed, and en and em dashes are
 * turned into hyphens on both read and write, so a key pasted from rich text compares equal to the
 * stored one. Most methods swallow I/O exceptions and report failure through null, an empty
 * result, false or an error string rather than throwing.
 */
using System;

using System.Collections.Generic;

using System.Globalization;

using System.IO;

using System.Reflection;

using System.Text;



namespace Toolpaths.Licensing

{

    /// <summary>
    /// Stateless; every member acts only on the path passed in or on one returned by LicensePaths.
    /// </summary>
    public static class LicenseIO

    {
        /// <summary>
        /// File name looked for beside the plugin assembly when moving an older license into the
        /// shared location.
        /// </summary>
        public const string DefaultLicenseFileName = "toolpaths.lic";
        /// <summary>
        /// Marker prefix for trial-ended lines. It contains a space, so after splitting on
        /// whitespace the job type is the third token. ReadAllKeys skips these lines because they
        /// start with '#'.
        /// </summary>
        private const string TrialEndedMarker = "# TRIAL_ENDED";

        /// <summary>
        /// Returns the shared license path, first moving a legacy license from the assembly's
        /// folder into it when only the legacy copy exists. The migration happens at most once,
        /// because the move is skipped as soon as the shared file exists.
        /// </summary>
        public static string GetLicensePathForAssembly(Assembly assembly)
        {
            string canonical = LicensePaths.GetLicenseFilePath();

            // One-time migration: if a plugin-folder toolpaths.lic exists but the
            // shared license file doesn't, move it into the canonical location
            // so existing users keep their license after upgrade.
            try
            {
                // Falls back to the application base directory when the assembly location yields
                // no directory.
                string? pluginDir = Path.GetDirectoryName(assembly.Location) ?? AppContext.BaseDirectory;
                string legacy = Path.Combine(pluginDir, DefaultLicenseFileName);
                // The case-insensitive comparison stops the file being moved onto itself when both
                // paths name the same file. An existing shared file is never overwritten.
                if (!string.Equals(legacy, canonical, StringComparison.OrdinalIgnoreCase)
                    && File.Exists(legacy)
                    && !File.Exists(canonical))
                {
                    string? canonicalDir = Path.GetDirectoryName(canonical);
                    if (!string.IsNullOrEmpty(canonicalDir) && !Directory.Exists(canonicalDir))
                        Directory.CreateDirectory(canonicalDir);
                    // A move rather than a copy, so the legacy file cannot be migrated again
                    // later.
                    File.Move(legacy, canonical);
                }
            }
            catch { }

            // Any failure during migration is ignored and the shared path is still returned.
            // Callers then find no license instead of getting an exception.
            return canonical;
        }

        public static string GetDefaultLicensePath()
        {
            return LicensePaths.GetLicenseFilePath();
        }

        /// <summary>
        /// Returns the first non-blank line, trimmed and with en and em dashes replaced by hyphens.
        /// Returns null when the file is missing, unreadable or blank. Lines starting with '#' are
        /// not skipped here.
        /// </summary>
        public static string? ReadSanitizedKey(string filePath)
        {
            try
            {
                if (!File.Exists(filePath)) return null;
                foreach (var raw in File.ReadAllLines(filePath))
                {
                    var line = raw.Trim();
                    if (string.IsNullOrEmpty(line)) continue;
                    line = line.Replace("–", "-").Replace("—", "-");
                    return line;
                }
                return null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Collects every non-blank line that does not start with '#', normalised the same way and
        /// in file order; duplicates are kept. Returns an empty list when the file is missing or
        /// cannot be read.
        /// </summary>
        public static List<string> ReadAllKeys(string filePath)
        {
            var keys = new List<string>();
            try
            {
                if (!File.Exists(filePath)) return keys;
                foreach (var raw in File.ReadAllLines(filePath))
                {
                    var line = (raw ?? string.Empty).Trim();
                    if (string.IsNullOrEmpty(line)) continue;
                    // Skips trial-ended markers and any other comment lines, so they are never
                    // returned as keys.
                    if (line.StartsWith("#")) continue;
                    line = line.Replace("–", "-").Replace("—", "-");
                    keys.Add(line);
                }
            }
            catch { }
            return keys;
        }

        /// <summary>
        /// Builds the set of features whose trial has ended by ORing the flags from every marker
        /// line. Unknown type tokens and lines with fewer than three tokens are ignored. Example:
        /// '# TRIAL_ENDED cnc &lt;timestamp&gt;' splits into '#', 'TRIAL_ENDED', 'cnc' and the
        /// timestamp, and the upper-cased 'CNC' adds FeatureFlags.Cnc.
        /// </summary>
        public static FeatureFlags ReadTrialEndedFlags(string filePath)
        {
            var flags = FeatureFlags.None;
            try
            {
                if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
                    return flags;

                foreach (var raw in File.ReadAllLines(filePath))
                {
                    var line = (raw ?? string.Empty).Trim();
                    // Matching is done on the trimmed line, so whitespace before the marker is
                    // allowed.
                    if (!line.StartsWith(TrialEndedMarker))
                        continue;

                    var parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length < 3)
                        continue;

                    // Upper-casing makes the type match case-insensitive. The timestamp token is
                    // not read.
                    var jobType = parts[2].Trim().ToUpperInvariant();
                    if (jobType == "FDM") flags |= FeatureFlags.Fdm;
                    else if (jobType == "CNC") flags |= FeatureFlags.Cnc;
                    else if (jobType == "PRIVATE") flags |= FeatureFlags.Private;
                    else if (jobType == "EXTRA2") flags |= FeatureFlags.Extra2;
                }
            }
            catch
            {
                // ignore
            }
            return flags;
        }

        /// <summary>
        /// Appends one marker line for the feature unless its trial is already recorded, and
        /// returns true in both cases. Returns false only for an empty path or an exception.
        /// </summary>
        public static bool TryMarkTrialEnded(string filePath, FeatureFlags feature, DateTime whenUtc)
        {
            try
            {
                if (string.IsNullOrEmpty(filePath)) return false;

                var dir = Path.GetDirectoryName(filePath);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                // Reading first makes repeated calls for the same feature add no duplicate lines.
                // If feature carries several flags, any one of them already recorded counts as
                // recorded.
                var current = ReadTrialEndedFlags(filePath);
                if ((current & feature) != 0)
                    return true;

                // The token written here must match a name ReadTrialEndedFlags recognises. Any
                // other flag falls back to its upper-cased enum name, which gives 'EXTRA2' for
                // Extra2.
                var typeToken = feature == FeatureFlags.Fdm ? "FDM" : feature == FeatureFlags.Cnc ? "CNC" : feature == FeatureFlags.Private ? "PRIVATE" : feature.ToString().ToUpperInvariant();
                // The round-trip 'o' format in UTC with the invariant culture keeps the timestamp
                // a single token with no whitespace after the type.
                var stamp = whenUtc.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);
                var line = string.Format(CultureInfo.InvariantCulture, "{0} {1} {2}", TrialEndedMarker, typeToken, stamp);

                // Appending leaves the existing keys and markers untouched.
                using var writer = new StreamWriter(filePath, append: true, Encoding.UTF8);
                writer.WriteLine(line);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Appends the first non-blank line of key, trimmed and with dashes normalised. It does not
        /// validate the key or check whether it is already in the file. A null key throws inside
        /// the try and is reported through error.
        /// </summary>
        public static bool TrySaveKey(string filePath, string key, out string error)
        {
            try
            {
                var dir = Path.GetDirectoryName(filePath);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                string normalized = string.Empty;
                // Only the first non-blank line is kept; the loop breaks right after it.
                foreach (var raw in key.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None))
                {
                    var trimmed = raw.Trim();
                    if (string.IsNullOrEmpty(trimmed)) continue;
                    normalized = trimmed.Replace("–", "-").Replace("—", "-");
                    break;
                }
                if (string.IsNullOrEmpty(normalized))
                {
                    error = "Empty key.";
                    return false;
                }

                using var writer = new StreamWriter(filePath, append: true, Encoding.UTF8);
                writer.WriteLine(normalized);

                error = string.Empty;
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Normalize a pasted license key for install: first non-empty line only, trimmed.
        /// </summary>
        public static bool TryNormalizeKey(string? key, out string normalized, out string error)
        {
            normalized = string.Empty;
            if (string.IsNullOrWhiteSpace(key))
            {
                error = "Enter a license key.";
                return false;
            }

            // Uses the same normalisation as the verifier's SanitizeFirstLine, so a key normalised
            // here verifies in the same way.
            foreach (var raw in key.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None))
            {
                var trimmed = (raw ?? string.Empty).Trim();
                if (string.IsNullOrEmpty(trimmed))
                    continue;

                normalized = trimmed.Replace("–", "-").Replace("—", "-");
                error = string.Empty;
                return true;
            }

            error = "Enter a license key.";
            return false;
        }

        /// <summary>
        /// Appends a key that <see cref="LicenseVerifier.TryVerifyKeyEx"/> already accepted.
        /// The file keeps every key; <see cref="TryClear"/> deletes the whole file.
        /// </summary>
        public static bool TryInstallValidatedKey(string filePath, string normalizedKey, out string error)
        {
            // Stays set while a temp file may exist on disk. The finally block deletes the file
            // only when this is still set, which means after a failure.
            string? tempPath = null;
            try
            {
                if (string.IsNullOrWhiteSpace(filePath))
                {
                    error = "License file path is empty.";
                    return false;
                }

                var dir = Path.GetDirectoryName(filePath);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                // The whole file is loaded so the new key can be written back together with every
                // existing line, markers included.
                var lines = File.Exists(filePath)
                    ? new List<string>(File.ReadAllLines(filePath))
                    : new List<string>();

                foreach (var raw in lines)
                {
                    var existing = (raw ?? string.Empty).Trim()
                        .Replace("–", "-")
                        .Replace("—", "-");
                    // Existing lines are normalised before the ordinal comparison. A key already
                    // present with different dashes or surrounding spaces is therefore treated as
                    // installed, and the file is not rewritten. normalizedKey itself is compared
                    // as given.
                    if (string.Equals(existing, normalizedKey, StringComparison.Ordinal))
                    {
                        error = string.Empty;
                        return true;
                    }
                }

                lines.Add(normalizedKey);

                // A unique temp name in the target's folder keeps concurrent installs from sharing
                // a temp file. It also keeps the file on the same volume as the target, which
                // File.Replace needs.
                tempPath = filePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
                // Written without a byte-order mark.
                File.WriteAllLines(tempPath, lines, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));

                // Replace swaps the finished file in whole, so this method never leaves the target
                // half-written. Move covers the first install, when there is no file to replace
                // yet.
                if (File.Exists(filePath))
                    File.Replace(tempPath, filePath, destinationBackupFileName: null, ignoreMetadataErrors: true);
                else
                    File.Move(tempPath, filePath);

                // Clearing the path tells the finally block the temp file has been consumed and
                // must not be deleted.
                tempPath = null;
                error = string.Empty;
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
            finally
            {
                if (!string.IsNullOrEmpty(tempPath))
                {
                    // Cleanup errors are swallowed so they cannot escape the finally block and
                    // override the result already set.
                    try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
                }
            }
        }

        /// <summary>
        /// Deletes only the given file, removing every key and trial marker in it. A missing file
        /// counts as success.
        /// </summary>
        public static bool TryClear(string filePath, out string error)
        {
            try
            {
                if (File.Exists(filePath)) File.Delete(filePath);
                error = string.Empty;
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>Delete every .lic in the shared Toolpaths root folder.</summary>
        public static bool TryClearAll(out string error)
        {
            try
            {
                // Deletes every file with the .lic extension directly in the shared root, not in
                // subfolders; a missing root counts as success. Each deletion is attempted even
                // after an earlier one fails.
                var root = LicensePaths.RootDirectory;
                var failures = new List<string>();
                if (!string.IsNullOrEmpty(root) && Directory.Exists(root))
                {
                    foreach (var path in Directory.GetFiles(root, "*.lic", SearchOption.TopDirectoryOnly))
                    {
                        try { File.Delete(path); }
                        catch (Exception ex)
                        {
                            failures.Add(Path.GetFileName(path) + ": " + ex.Message);
                        }
                    }
                }

                if (failures.Count > 0)
                {
                    // Failures are reported together, as in 'a.lic: <message> | b.lic: <message>'.
                    // The result is false even when other files were removed.
                    error = string.Join(" | ", failures);
                    return false;
                }

                error = string.Empty;
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }
    }
}
