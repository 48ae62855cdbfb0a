/*
 * Exercises the licensing library through the process-wide LicenseService singleton and the static
 * helpers around it. It covers refused verification and activation, cloud leases, the licence file
 * reader and writer, the activation preference store, the startup summary text, declared major
 * versions and snapshot persistence. Each file-based test writes into a fresh temporary folder
 * through LicenceFile. The default licence and preference paths resolve under the test
 * environment's root. Because the singleton's state carries over between tests, several tests end
 * by clearing what they applied.
 */
using System.Reflection;
using System.Text;
using Toolpaths.Licensing;
using Xunit;

namespace Toolpaths.Tests;

/// <summary>The licence service, the console and the UI queue are process-wide: the licence tests run alone.</summary>
[CollectionDefinition("Licence", DisableParallelization = true)]
public class LicenceCollection { }

/// <summary>The licence library: every refusal path, the licence file and the stores beside it.</summary>
[Collection("Licence")]
public class LicensingTests
{
    /// <summary>
    /// Base64url without padding: '+' becomes '-', '/' becomes '_' and trailing '=' are dropped,
    /// matching the form ForgedKey's payload and signature parts are built in.
    /// </summary>
    private static string B64Url(string s) =>
        Convert.ToBase64String(Encoding.UTF8.GetBytes(s)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    // A well-formed key whose signature is 64 bytes of zeros: only the signature check can refuse it.
    private static readonly string ForgedKey =
        "TP." + B64Url("{\"i\":1700000000,\"s\":\"n\",\"v\":3,\"maj\":1,\"m\":3,\"t\":0}") + "." +
        Convert.ToBase64String(new byte[64]).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// Each call gets its own temp folder; with no lines the file is never created, which the tests
    /// use as the missing-file case.
    /// </summary>
    private static string LicenceFile(params string[] lines)
    {
        string path = Path.Combine(TestEnvironment.TempDir(), "toolpaths.lic");
        if (lines.Length > 0) File.WriteAllLines(path, lines);
        return path;
    }

    [Theory]
    [InlineData(null, "No license key found.")]
    [InlineData("", "No license key found.")]
    [InlineData("not-a-key", "dots only")]
    [InlineData(".e30.AAAA", "dots only")]
    [InlineData("TP.e30.AAAA", "Signature must be 64 bytes")]
    [InlineData("forged", "Invalid signature.")]
    public void VerifyFromFileAndSet_refuses_what_is_no_valid_key(string? content, string expected)
    {
        // A null case writes no file; the word "forged" is swapped for ForgedKey because attribute
        // arguments must be compile-time constants and ForgedKey is computed at run time.
        string path = content == null ? LicenceFile() : LicenceFile(content == "forged" ? ForgedKey : content);

        bool ok = LicenseService.Instance.VerifyFromFileAndSet(path, 1, out var status);

        Assert.False(ok);
        Assert.Contains(expected, status);
        // After any refusal neither paid edition counts as licensed, Edition.None still does, and
        // the snapshot shows no active features.
        Assert.False(LicenseService.Instance.IsLicensed(Edition.Cnc));
        Assert.False(LicenseService.Instance.IsLicensed(Edition.Fdm));
        Assert.True(LicenseService.Instance.IsLicensed(Edition.None));
        Assert.Equal(FeatureFlags.None, LicenseService.Instance.GetSnapshot().ActiveFeatures);
    }

    [Fact]
    public void TryActivateLocalKey_refuses_a_bad_key_and_leaves_the_file_as_it_was()
    {
        // The file holds only a trial-ended marker, so the final comparison shows that none of the
        // three refused activations touched it.
        string path = LicenceFile("# TRIAL_ENDED FDM 2024-01-01T00:00:00.0000000Z");
        string before = File.ReadAllText(path);

        Assert.False(LicenseService.Instance.TryActivateLocalKey(path, "garbage", 1, out var malformed));
        Assert.False(malformed.Success);
        Assert.Equal("This license key is not valid. Check that the complete key was pasted.", malformed.Message);
        Assert.False(LicenseService.Instance.TryActivateLocalKey(path, ForgedKey, 1, out var forged));
        Assert.Equal(malformed.Message, forged.Message);
        // Whitespace-only input gets its own message, while the malformed and forged keys above
        // share one.
        Assert.False(LicenseService.Instance.TryActivateLocalKey(path, "  \n ", 1, out var empty));
        Assert.Equal("Enter a license key.", empty.Message);

        Assert.Equal(before, File.ReadAllText(path));
    }

    [Fact]
    public void TryActivateInstalledLocalKeys_refuses_an_empty_and_a_forged_file()
    {
        // LicenceFile() with no lines yields a path with no file behind it, the
        // no-installed-licence case.
        Assert.False(LicenseService.Instance.TryActivateInstalledLocalKeys(LicenceFile(), 1, out var none));
        Assert.Equal("No installed local license was found.", none.Message);
        Assert.False(LicenseService.Instance.TryActivateInstalledLocalKeys(LicenceFile(ForgedKey), 1, out var forged));
        Assert.Equal("This license key is not valid. Check that the complete key was pasted.", forged.Message);
    }

    [Fact]
    public void Clear_and_cloud_lease_change_the_active_features()
    {
        // A one-day cloud lease for CNC alone turns on that edition and leaves FDM off.
        LicenseService.Instance.ApplyCloudLease(FeatureFlags.Cnc, DateTime.UtcNow.AddDays(1));
        Assert.True(LicenseService.Instance.IsLicensed(Edition.Cnc));
        Assert.False(LicenseService.Instance.IsLicensed(Edition.Fdm));
        // Clear keeps the cloud lease, as its comment says; ClearCloudLease drops it.
        LicenseService.Instance.Clear();
        Assert.True(LicenseService.Instance.IsFeatureEnabled(FeatureFlags.Cnc));
        LicenseService.Instance.ClearCloudLease();
        Assert.False(LicenseService.Instance.IsLicensed(Edition.Cnc));
        // After both clears even FeatureFlags.None reads as not enabled, unlike
        // IsLicensed(Edition.None) in the refusal test, which stays true.
        Assert.False(LicenseService.Instance.IsFeatureEnabled(FeatureFlags.None));
    }

    [Fact]
    public void LicenseIO_normalises_reads_marks_and_clears()
    {
        // Only the first non-empty line is taken, trimmed, with en and em dashes turned into
        // hyphens, so this input becomes AB-CD-EF.
        Assert.True(LicenseIO.TryNormalizeKey("\n  AB\u2013CD\u2014EF  \nsecond", out var normalized, out _));
        Assert.Equal("AB-CD-EF", normalized);
        Assert.False(LicenseIO.TryNormalizeKey(" ", out _, out var error));
        Assert.Equal("Enter a license key.", error);

        // Comment and blank lines are skipped, and each key line is trimmed and has its dash
        // normalised the same way.
        string path = LicenceFile("# comment", "", " K1 ", "K\u20132");
        Assert.Equal(new[] { "K1", "K-2" }, LicenseIO.ReadAllKeys(path));
        // Saving appends the normalised first line of the input, so the file ends with three keys.
        Assert.True(LicenseIO.TrySaveKey(path, "\r\n K3 \r\nignored", out _));
        Assert.Equal(new[] { "K1", "K-2", "K3" }, LicenseIO.ReadAllKeys(path));
        Assert.False(LicenseIO.TrySaveKey(path, " ", out var saveError));
        Assert.Equal("Empty key.", saveError);

        var when = new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        // Marking FDM twice must leave a single FDM marker line, checked below, and marker lines
        // are never read back as keys, so the key count stays 3.
        Assert.True(LicenseIO.TryMarkTrialEnded(path, FeatureFlags.Fdm, when));
        Assert.True(LicenseIO.TryMarkTrialEnded(path, FeatureFlags.Fdm, when));
        Assert.True(LicenseIO.TryMarkTrialEnded(path, FeatureFlags.Cnc, when));
        Assert.Equal(FeatureFlags.Fdm | FeatureFlags.Cnc, LicenseIO.ReadTrialEndedFlags(path));
        Assert.Single(File.ReadAllLines(path), l => l.StartsWith("# TRIAL_ENDED FDM 2024-01-01T00:00:00"));
        Assert.Equal(3, LicenseIO.ReadAllKeys(path).Count);

        // Installing a key already present does not add a duplicate line.
        Assert.True(LicenseIO.TryInstallValidatedKey(path, "K3", out _));
        Assert.Equal(3, LicenseIO.ReadAllKeys(path).Count);

        // Clearing deletes the file; clearing again with no file still succeeds, and a missing
        // file reads as no trial-ended flags.
        Assert.True(LicenseIO.TryClear(path, out _));
        Assert.False(File.Exists(path));
        Assert.True(LicenseIO.TryClear(path, out _));
        Assert.Equal(FeatureFlags.None, LicenseIO.ReadTrialEndedFlags(path));
    }

    [Fact]
    public void The_licence_folder_lies_under_the_config_home()
    {
        // TestEnvironment.Root stands as the home here, and the path for this test assembly
        // resolves to the same file as the default.
        string expected = Path.Combine(TestEnvironment.Root, ".config", "Toolpaths", "toolpaths.lic");
        Assert.Equal(expected, LicenseIO.GetDefaultLicensePath());
        Assert.Equal(expected, LicenseIO.GetLicensePathForAssembly(typeof(LicensingTests).Assembly));
    }

    [Fact]
    public void Preference_store_saves_a_mode_and_an_expired_key_hash()
    {
        // Unknown can't be saved as a mode.
        Assert.False(LicenseActivationPreferenceStore.TrySave(LicenseActivationMode.Unknown, out var error));
        Assert.Equal("Mode must be specified.", error);
        Assert.True(LicenseActivationPreferenceStore.TrySave(LicenseActivationMode.LocalKey, out _));
        Assert.Equal(LicenseActivationMode.LocalKey, LicenseActivationPreferenceStore.GetSavedMode());
        // The preference file is JSON with the mode written by name.
        Assert.Contains("\"Mode\": \"LocalKey\"", File.ReadAllText(LicenseActivationPreferenceStore.GetPreferencePath()));

        string hash = LicenseActivationPreferenceStore.ComputeKeyHash(" abc ");
        Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", hash);
        // Whitespace-only input gives an empty string rather than a digest.
        Assert.Equal(string.Empty, LicenseActivationPreferenceStore.ComputeKeyHash("  "));
        Assert.True(LicenseActivationPreferenceStore.TrySetLastExpiredKeyHash(hash, out _));
        Assert.Equal(hash, LicenseActivationPreferenceStore.GetLastExpiredKeyHash());
        // Clearing the expired-key hash leaves the saved mode in place.
        Assert.True(LicenseActivationPreferenceStore.TryClearExpiredKeyHash(out _));
        Assert.Equal(string.Empty, LicenseActivationPreferenceStore.GetLastExpiredKeyHash());
        Assert.Equal(LicenseActivationMode.LocalKey, LicenseActivationPreferenceStore.GetSavedMode());

        // A mode name the enum doesn't define reads back as Unknown, as does a cleared store.
        File.WriteAllText(LicenseActivationPreferenceStore.GetPreferencePath(), "{\"Mode\":\"NoSuchMode\"}");
        Assert.Equal(LicenseActivationMode.Unknown, LicenseActivationPreferenceStore.GetSavedMode());
        Assert.True(LicenseActivationPreferenceStore.TryClear(out _));
        Assert.Equal(LicenseActivationMode.Unknown, LicenseActivationPreferenceStore.GetSavedMode());
    }

    [Fact]
    public void Startup_summary_describes_each_source()
    {
        // The three cases are nothing licensed; cloud only, where the lease expiry prints in UTC
        // and the LicenseInfo MinValue expiry doesn't appear; and local plus cloud with no lease
        // expiry, where a MaxValue expiry prints as unlimited. Features are joined with '/' as
        // FDM/CNC.
        Assert.Equal("unlicensed, enabled: none, valid until: n/a",
            StartupLicenseSummaryFormatter.Format(new LicenseSnapshot(), new LicenseInfo()));
        var expiry = new DateTime(2030, 5, 6, 7, 8, 9, DateTimeKind.Utc);
        Assert.Equal("licensed via cloud zoo, enabled: CNC, valid until: 2030-05-06 07:08:09 UTC",
            StartupLicenseSummaryFormatter.Format(
                new LicenseSnapshot { ActiveFeatures = FeatureFlags.Cnc, CloudFeatures = FeatureFlags.Cnc, CloudLeaseExpiryUtc = expiry },
                new LicenseInfo { ExpiresUtc = DateTime.MinValue }));
        Assert.Equal("licensed via local key + cloud zoo, enabled: FDM/CNC, valid until: unlimited",
            StartupLicenseSummaryFormatter.Format(
                new LicenseSnapshot { ActiveFeatures = FeatureFlags.Fdm | FeatureFlags.Cnc, CloudFeatures = FeatureFlags.Cnc },
                new LicenseInfo { ExpiresUtc = DateTime.MaxValue }));
    }

    [Theory]
    [InlineData("3.1.0-beta", 3)]
    [InlineData("12.4", 12)]
    [InlineData(null, 0)]
    public void AssemblyVersionHelper_reads_the_declared_major(string? informational, int expected)
    {
        // A new dynamic assembly per case, with version 0.9, lets the informational version
        // attribute vary. The major comes from that attribute's leading number, not from 0.9. It
        // is 0 when the attribute is absent or the assembly is null.
        var name = new AssemblyName("VersionProbe" + Guid.NewGuid().ToString("N")) { Version = new Version(0, 9) };
        var builder = AppDomain.CurrentDomain.DefineDynamicAssembly(name, System.Reflection.Emit.AssemblyBuilderAccess.Run);
        if (informational != null)
            builder.SetCustomAttribute(new System.Reflection.Emit.CustomAttributeBuilder(
                typeof(AssemblyInformationalVersionAttribute).GetConstructor(new[] { typeof(string) }), new object[] { informational }));
        Assert.Equal(expected, AssemblyVersionHelper.GetDeclaredMajor(builder));
        Assert.Equal(0, AssemblyVersionHelper.GetDeclaredMajor(null!));
    }

    [Fact]
    public void Snapshot_persistence_on_Linux_keeps_no_unprotected_file()
    {
        // The path is fetched first so the test can plant files at it directly.
        string snapshotPath = LicenseSnapshotPersistence.GetSnapshotPath("unused");
        var licensed = new LicenseSnapshot { ActiveFeatures = FeatureFlags.Fdm, CloudFeatures = FeatureFlags.Fdm };

        // ProtectedStorage serves Windows and macOS only; elsewhere saving is skipped.
        LicenseSnapshotPersistence.SaveSnapshot(licensed, "unused", "test");
        Assert.False(File.Exists(snapshotPath));
        Assert.False(LicenseSnapshotPersistence.TryApplySnapshot("unused", "test"));

        // A file that can't be unprotected is deleted, and no lease is applied from it.
        File.WriteAllBytes(snapshotPath, new byte[] { 1, 2, 3 });
        Assert.False(LicenseSnapshotPersistence.TryApplySnapshot("unused", "test"));
        Assert.False(File.Exists(snapshotPath));
        // The unreadable file applied no lease, so FDM stays unlicensed.
        Assert.False(LicenseService.Instance.IsLicensed(Edition.Fdm));

        // An empty snapshot removes the file.
        File.WriteAllBytes(snapshotPath, new byte[] { 1 });
        LicenseSnapshotPersistence.SaveSnapshot(new LicenseSnapshot(), "unused", "test");
        Assert.False(File.Exists(snapshotPath));
    }
}
