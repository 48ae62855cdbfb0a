/*
 * Persists the chosen activation mode and a hash of the last expired key in one JSON file under
 * the licence root directory. Every writer first reloads the existing payload, sets only its own
 * field and writes the whole file back, so the other field survives. Reads swallow errors and
 * return defaults, and the Try methods report failures through their error strings.
 */
namespace Toolpaths.Licensing;

using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

/// <summary>
/// Stores the user's last chosen activation mode so we can persist the selection across
/// key re-activations and application restarts.
/// </summary>
public static class LicenseActivationPreferenceStore
{
    private const string PreferenceFileName = "toolpaths.licensepref.json";
    /// <summary>
    /// This is computed once, when the type is first used, and depends on LicensePaths having
    /// resolved its root directory.
    /// </summary>
    private static readonly string PreferencePath = Path.Combine(LicensePaths.RootDirectory, PreferenceFileName);

    public static string GetPreferencePath() => PreferencePath;

    public static LicenseActivationMode GetSavedMode()
    {
        try
        {
            var payload = LoadPayload();
            if (payload == null || string.IsNullOrWhiteSpace(payload.Mode))
                return LicenseActivationMode.Unknown;

            // Matching ignores case, and any name that is not a defined member gives Unknown.
            if (Enum.TryParse<LicenseActivationMode>(payload.Mode, true, out var mode))
                return mode;

            return LicenseActivationMode.Unknown;
        }
        catch
        {
            return LicenseActivationMode.Unknown;
        }
    }

    public static bool TrySave(LicenseActivationMode mode, out string error)
    {
        try
        {
            if (mode == LicenseActivationMode.Unknown)
            {
                error = "Mode must be specified.";
                return false;
            }

            var dir = Path.GetDirectoryName(PreferencePath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            // If the existing file is unreadable or corrupt, LoadPayload returns null and the file
            // is replaced with a fresh payload, so a stored expired-key hash is lost.
            var payload = LoadPayload() ?? new PreferencePayload();
            payload.Mode = mode.ToString();
            payload.SavedUtc = DateTime.UtcNow;
            WritePayload(payload);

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
    /// This deletes the whole file, which clears both the saved mode and the expired-key hash.
    /// </summary>
    public static bool TryClear(out string error)
    {
        try
        {
            if (File.Exists(PreferencePath))
                File.Delete(PreferencePath);

            error = string.Empty;
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    public static string GetLastExpiredKeyHash()
    {
        try
        {
            return LoadPayload()?.LastExpiredKeyHash ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    public static bool TrySetLastExpiredKeyHash(string? hash, out string error)
    {
        try
        {
            var payload = LoadPayload() ?? new PreferencePayload();
            payload.LastExpiredKeyHash = hash ?? string.Empty;
            // A timestamp is added only when none was ever written, so this method never moves an
            // existing SavedUtc forward.
            if (payload.SavedUtc == default)
                payload.SavedUtc = DateTime.UtcNow;
            WritePayload(payload);
            error = string.Empty;
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    public static bool TryClearExpiredKeyHash(out string error)
    {
        try
        {
            var payload = LoadPayload();
            // When there is no file or no stored hash, nothing is written and the call still
            // succeeds.
            if (payload == null)
            {
                error = string.Empty;
                return true;
            }

            if (string.IsNullOrEmpty(payload.LastExpiredKeyHash))
            {
                error = string.Empty;
                return true;
            }

            payload.LastExpiredKeyHash = string.Empty;
            WritePayload(payload);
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
    /// The key is trimmed first, so keys that differ only by surrounding whitespace give the same
    /// hash. The result is 64 lowercase hex characters, or empty for blank input or on failure.
    /// </summary>
    public static string ComputeKeyHash(string? key)
    {
        if (string.IsNullOrWhiteSpace(key))
            return string.Empty;

        try
        {
            using var sha = SHA256.Create();
            byte[] bytes = Encoding.UTF8.GetBytes(key.Trim());
            byte[] hash = sha.ComputeHash(bytes);
            return BitConverter.ToString(hash).Replace("-", string.Empty).ToLowerInvariant();
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Both a missing file and any read or deserialise error give null, and callers treat either as
    /// having no stored state.
    /// </summary>
    private static PreferencePayload? LoadPayload()
    {
        try
        {
            if (!File.Exists(PreferencePath))
                return null;

            var json = File.ReadAllText(PreferencePath);
            return JsonConvert.DeserializeObject<PreferencePayload>(json);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Unlike the public methods, this lets I/O exceptions escape to the caller's catch block,
    /// which turns them into the error message.
    /// </summary>
    private static void WritePayload(PreferencePayload payload)
    {
        var dir = Path.GetDirectoryName(PreferencePath);
        if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            Directory.CreateDirectory(dir);

        var json = JsonConvert.SerializeObject(payload, Formatting.Indented);
        File.WriteAllText(PreferencePath, json);
    }

    private sealed class PreferencePayload
    {
        public string? Mode { get; set; }
        public DateTime SavedUtc { get; set; }
        public string? LastExpiredKeyHash { get; set; }
    }
}
