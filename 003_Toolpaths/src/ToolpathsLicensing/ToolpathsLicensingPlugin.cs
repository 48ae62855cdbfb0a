/*
 * Sets up this plug-in's licensing when Rhino starts, using a saved preference to choose between a
 * Rhino Cloud Zoo lease, a local key file, or no licensing. When no preference is saved, or a
 * cloud or local activation fails, it shows a modal dialog instead. Cloud leases arrive later
 * through OnLeaseChanged, which turns the lease edition text into feature flags and applies them
 * to the shared LicenseService. Each LicenseService change is sent to a named Rhino callback by
 * OnLicenseChanged and also saved as a snapshot file, so other components can read the current
 * features. Guard flags keep prompts from stacking, and a shutdown flag stops handlers from acting
 * after OnShutdown.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime;
using Rhino;
using Rhino.PlugIns;
using Rhino.Runtime;
using Rhino.UI;
using Eto.Forms;
using Toolpaths.Licensing;

namespace ToolpathsLicensing
{
  /// <summary>
  /// Lightweight Rhino plug-in that initializes Toolpaths Cloud Zoo licensing and surfaces lease state to downstream components.
  /// </summary>
  public class ToolpathsLicensingPlugin : PlugIn
  {
    private const string LogPrefix = "[toolpaths-licensing]";
    private const string BroadcastCallbackName = "toolpaths.cloudlicense.broadcast";
    private const string RequestCallbackName = "toolpaths.cloudlicense.request";
    /// <summary>
    /// Separators that split a lease edition into tokens before lookup; both "FDM, CNC" and
    /// "FDM+CNC" become the two tokens FDM and CNC.
    /// </summary>
    private static readonly char[] EditionSeparators = new[] { '|', ',', ';', '+', ' ' };
    /// <summary>
    /// Mask applied to every parsed edition, so any mapped flag outside it is dropped; it is also
    /// the value of the ALL, FULL and COMMERCIAL aliases.
    /// </summary>
    private static readonly FeatureFlags SupportedCloudFeatures = FeatureFlags.Fdm | FeatureFlags.Cnc | FeatureFlags.Private | FeatureFlags.Extra2;
    /// <summary>
    /// Lookup is case-insensitive, so "cnc" matches CNC. It must stay below SupportedCloudFeatures,
    /// because static initializers run in text order and would otherwise read that field while it
    /// is still None.
    /// </summary>
    private static readonly Dictionary<string, FeatureFlags> EditionMap = new Dictionary<string, FeatureFlags>(StringComparer.OrdinalIgnoreCase)
    {
      { "FDM", FeatureFlags.Fdm },
      { "CNC", FeatureFlags.Cnc },
      { "PRIVATE", FeatureFlags.Private },
      { "EXTRA2", FeatureFlags.Extra2 },
      { "ALL", SupportedCloudFeatures },
      { "FULL", SupportedCloudFeatures },
      { "COMMERCIAL", SupportedCloudFeatures },
      { "FDM+CNC", FeatureFlags.Fdm | FeatureFlags.Cnc }
    };

    /// <summary>
    /// Path derived from this assembly; key reads, key checks and snapshot save/delete all use it.
    /// </summary>
    private readonly string _licensePath;
    /// <summary>
    /// Declared major version, passed to every local key check.
    /// </summary>
    private readonly int _assemblyMajorVersion;
    /// <summary>
    /// True only after the request callback is registered; OnShutdown removes the callback only
    /// when this is set.
    /// </summary>
    private bool _callbacksRegistered;
    /// <summary>
    /// Set in OnShutdown; the prompt, sync and change handlers check it and do nothing afterwards.
    /// </summary>
    private bool _shutdown;
    /// <summary>
    /// Re-entry guard: set before the prompt is queued on the UI thread and cleared when that
    /// prompt ends or cannot be queued.
    /// </summary>
    private bool _handlingCloudFailure;
    private bool _handlingLocalExpiry;
    /// <summary>
    /// True from GetLicense dispatch until a lease is applied or a failure is handled. It lets
    /// HandleCloudFailure prompt even when CloudZoo has not been saved yet, as on a first cloud
    /// attempt from the dialog.
    /// </summary>
    private bool _cloudActivationPending;
    private static bool CloudZooEnabled = true;

    public ToolpathsLicensingPlugin()
    {
      // Stored here so the static lease callback can reach the plug-in; that callback still
      // null-checks it.
      Instance = this;
      var asm = typeof(ToolpathsLicensingPlugin).Assembly;
      _licensePath = LicenseIO.GetLicensePathForAssembly(asm);
      _assemblyMajorVersion = AssemblyVersionHelper.GetDeclaredMajor(asm);
    }

    public static ToolpathsLicensingPlugin Instance { get; private set; }

    /// <summary>
    /// Loads with Rhino, so OnLoad settles licensing before other components ask for it.
    /// </summary>
    public override PlugInLoadTime LoadTime => PlugInLoadTime.AtStartup;

    /// <summary>
    /// Always returns Success, even after an exception, so a licensing problem is only logged and
    /// never blocks loading the plug-in.
    /// </summary>
    protected override LoadReturnCode OnLoad(ref string errorMessage)
    {
      try
      {
        // Listen to license changes and register callbacks.
        LicenseService.Instance.Changed += OnLicenseChanged;
        // Registered before the first broadcast so listeners can ask for a resync right away.
        RegisterCallbacks();

        // Sends and saves the state as it stands before any activation, so listeners get a
        // starting snapshot.
        BroadcastSnapshot(null, "host-onload");
        PersistSnapshot("host-onload");
        ToolpathsDebugLog.Write("Host OnLoad completed (CloudZooEnabled=" + CloudZooEnabled + ")");

        // With the Cloud Zoo flag off, all four flags are applied as a cloud lease with no expiry,
        // and the saved preference and dialog are skipped.
        if (!ShouldInitializeCloudZoo())
        {
          FeatureFlags devFlags = FeatureFlags.Fdm | FeatureFlags.Cnc | FeatureFlags.Private | FeatureFlags.Extra2;
          LicenseService.Instance.ApplyCloudLease(devFlags, null);
          Log("Cloud Zoo disabled for this session. Applied developer entitlements.");
          PersistSnapshot("dev-entitlements");
          ToolpathsDebugLog.Write("Applied developer entitlements.");
          return LoadReturnCode.Success;
        }

        LicenseActivationMode savedMode = LicenseActivationPreferenceStore.GetSavedMode();
        // With no saved preference, keys already in the license file are tried silently first.
        // Example: one expired key gives a failed attempt, so the dialog opens with that message
        // as an error. An empty file gives a null attempt, so the dialog opens with no message and
        // statusIsError false.
        if (savedMode == LicenseActivationMode.Unknown)
        {
          LocalActivationAttempt installedKeyAttempt = LicenseIO.ReadAllKeys(_licensePath).Count > 0
            ? ActivateInstalledLocalLicenseFromDialog()
            : null;
          if (installedKeyAttempt == null || !installedKeyAttempt.Success)
          {
            ShowLicensingDialog(forcePrompt: true, source: "startup", statusMessage: installedKeyAttempt?.Message, statusIsError: installedKeyAttempt != null);
          }
          return LoadReturnCode.Success;
        }

        // A saved preference is applied without asking the user.
        ApplyActivationMode(savedMode, "startup");
        return LoadReturnCode.Success;
      }
      catch (Exception ex)
      {
        Log("Cloud Zoo initialization error: " + ex.Message);
        ToolpathsDebugLog.Write("OnLoad error: " + ex.Message);
        return LoadReturnCode.Success;
      }
    }

    protected override void OnShutdown()
    {
      base.OnShutdown();
      // Set after base shutdown but before the lease is cleared; the Changed handler is detached
      // next, so that clear is not broadcast.
      _shutdown = true;

      LicenseService.Instance.Changed -= OnLicenseChanged;
      if (_callbacksRegistered)
      {
        // Only the request callback is removed, because the broadcast name is only executed here,
        // never registered.
        RemoveNamedCallbackIfSupported(RequestCallbackName);
        _callbacksRegistered = false;
      }
      LicenseService.Instance.ClearCloudLease();
      // If only the cloud lease was active, the snapshot is now empty and the file is deleted; if
      // a local license remains, it is saved.
      PersistSnapshot("shutdown-clear");
      Log("Cloud lease cleared on shutdown.");
      ToolpathsDebugLog.Write("Host shutdown, lease cleared.");
    }

    /// <summary>
    /// Lease callback given to GetLicense. Checks run in order: null lease, expired, product
    /// mismatch, empty edition, then apply. Every failure path except a product mismatch clears the
    /// cloud lease and calls HandleCloudFailure. The icon out value is always null.
    /// </summary>
    private static void OnLeaseChanged(LicenseLeaseChangedEventArgs args, out System.Drawing.Icon icon)
    {
      icon = null;
      try
      {
        if (args.Lease == null)
        {
          LicenseService.Instance.ClearCloudLease();
          Instance?.PersistSnapshot("lease-null");
          Log("Lease callback delivered null lease; clearing cloud entitlements.");
          ToolpathsDebugLog.Write("LeaseChanged -> null");
          Instance?.HandleCloudFailure("cloud-lease-null");
          return;
        }

        LicenseLease lease = args.Lease;
        DateTime? expiry = NormalizeLeaseExpiration(lease.Expiration);
        // An expiry equal to now counts as expired; a null expiry (no end date) never expires
        // here.
        if (expiry.HasValue && expiry.Value <= DateTime.UtcNow)
        {
          LicenseService.Instance.ClearCloudLease();
          Instance?.PersistSnapshot("lease-expired");
          Log($"Lease expired at {expiry.Value:u}; cloud entitlements cleared.");
          ToolpathsDebugLog.Write("LeaseChanged -> expired");
          Instance?.HandleCloudFailure("cloud-lease-expired");
          return;
        }

        // The product check runs only when Instance exists; a mismatch returns without clearing,
        // persisting or prompting, so current entitlements stay as they are.
        if (Instance != null)
        {
          Guid productGuid;
          if (!Guid.TryParse(lease.ProductId, out productGuid) || productGuid != Instance.Id)
          {
            Log($"Lease product mismatch ({lease.ProductId}); ignoring lease.");
            ToolpathsDebugLog.Write("LeaseChanged -> product mismatch " + lease.ProductId);
            return;
          }
        }

        FeatureFlags features = ParseEditionToFeatures(lease.ProductEdition);
        if (features == FeatureFlags.None)
        {
          LicenseService.Instance.ClearCloudLease();
          Instance?.PersistSnapshot("lease-empty");
          Log($"Lease edition '{lease.ProductEdition}' did not map to any features; cleared cloud entitlements.");
          ToolpathsDebugLog.Write("LeaseChanged -> empty edition " + lease.ProductEdition);
          Instance?.HandleCloudFailure("cloud-lease-empty");
          return;
        }

        // The lease is applied before the CloudZoo preference is saved; if saving fails, the lease
        // is cleared again and the user is prompted, so cloud features stay only when the
        // preference is stored.
        LicenseService.Instance.ApplyCloudLease(features, expiry);
        string preferenceResult;
        if (LicenseActivationPreferenceStore.TrySave(LicenseActivationMode.CloudZoo, out preferenceResult))
        {
          LicenseService.Instance.Clear();
        }
        else
        {
          LicenseService.Instance.ClearCloudLease();
          Log("Failed to save Cloud Zoo activation preference: " + preferenceResult);
          Instance?.HandleCloudFailure("cloud-preference-save-failed");
          return;
        }
        // Cleared only on success, so a later failure prompts only when the saved mode is
        // CloudZoo.
        if (Instance != null) Instance._cloudActivationPending = false;
        Instance?.PersistSnapshot("lease-apply");
        Log($"Lease applied: edition '{lease.ProductEdition}' => {features}; expires {(expiry.HasValue ? expiry.Value.ToString("u") : "never")}.");
        ToolpathsDebugLog.Write($"LeaseChanged -> applied features={features} expiry={(expiry.HasValue ? expiry.Value.ToString("u") : "never")}");
      }
      catch (Exception ex)
      {
        // Any error while handling a lease leaves no cloud entitlements and prompts the user.
        LicenseService.Instance.ClearCloudLease();
        Log("Lease processing error: " + ex.Message + ". Cleared cloud entitlements.");
        ToolpathsDebugLog.Write("LeaseChanged error: " + ex.Message);
        Instance?.HandleCloudFailure("cloud-lease-error");
      }
    }

    /// <summary>
    /// Returns false when not forced and a preference exists, or when the dialog returns null
    /// because it was cancelled or failed; returns true once a choice has been acted on.
    /// </summary>
    internal bool ShowLicensingDialog(bool forcePrompt, string source, string statusMessage = null, bool statusIsError = false)
    {
      LicenseActivationMode savedMode = LicenseActivationPreferenceStore.GetSavedMode();
      if (!forcePrompt && savedMode != LicenseActivationMode.Unknown) return false;

      // With no saved preference, the dialog starts on LocalKey.
      LicenseActivationMode initialMode = savedMode == LicenseActivationMode.Unknown
        ? LicenseActivationMode.LocalKey
        : savedMode;
      LicensingDialogSelection selection = PromptForMode(initialMode, source, statusMessage, statusIsError);
      if (selection == null) return false;

      // The dialog reported its own activation as done, so no mode is applied here.
      if (selection.ActivationCompleted)
      {
        return true;
      }

      // CloudZoo is not saved here; OnLeaseChanged saves it only when a lease is applied, and the
      // pending flag still allows a failure prompt.
      if (selection.Mode == LicenseActivationMode.CloudZoo)
      {
        BeginCloudZooFlow(source + "-dialog");
        return true;
      }

      string saveError;
      // A failed save is only logged; the chosen mode is still applied for this session.
      if (!LicenseActivationPreferenceStore.TrySave(selection.Mode, out saveError)) Log("Failed to save activation preference: " + saveError);
      ApplyActivationMode(selection.Mode, source + "-dialog");
      return true;
    }

    internal LocalActivationAttempt ActivateLocalKeyFromDialog(string key)
    {
      LocalLicenseActivationResult result;
      // On failure, the result's message is returned to the dialog unchanged.
      if (!LicenseService.Instance.TryActivateLocalKey(_licensePath, key, _assemblyMajorVersion, out result))
        return new LocalActivationAttempt { Success = false, Message = result.Message };

      return CompleteLocalActivation(result);
    }

    internal LocalActivationAttempt ActivateInstalledLocalLicenseFromDialog()
    {
      LocalLicenseActivationResult result;
      if (!LicenseService.Instance.TryActivateInstalledLocalKeys(_licensePath, _assemblyMajorVersion, out result))
        return new LocalActivationAttempt { Success = false, Message = result.Message };

      return CompleteLocalActivation(result);
    }

    /// <summary>
    /// The preference is saved before the cloud lease is cleared. If saving fails, it returns a
    /// failure and leaves the cloud lease in place, even though the key itself was accepted.
    /// Clearing the stored expired-key hash lets a later expiry of this key prompt again.
    /// </summary>
    private LocalActivationAttempt CompleteLocalActivation(LocalLicenseActivationResult result)
    {
      string preferenceResult;
      if (!LicenseActivationPreferenceStore.TrySave(LicenseActivationMode.LocalKey, out preferenceResult))
      {
        return new LocalActivationAttempt { Success = false, Message = "The license was activated, but TOOLPATHS could not remember the local-license preference: " + preferenceResult };
      }

      LicenseService.Instance.ClearCloudLease();
      string ignoredClearError;
      LicenseActivationPreferenceStore.TryClearExpiredKeyHash(out ignoredClearError);
      PersistSnapshot("dialog-local-activate");
      return new LocalActivationAttempt { Success = true, Message = result.Message };
    }

    private void ApplyActivationMode(LicenseActivationMode mode, string reason)
    {
      switch (mode)
      {
        case LicenseActivationMode.LocalKey:
          ApplyLocalLicense(reason);
          break;
        case LicenseActivationMode.CloudZoo:
          BeginCloudZooFlow(reason);
          break;
        case LicenseActivationMode.Disabled:
          DisableLicensing(reason);
          break;
        // Unknown and any other value fall back to the cloud flow.
        default:
          BeginCloudZooFlow(reason);
          break;
      }
    }

    private void ApplyLocalLicense(string reason)
    {
      try
      {
        // The cloud lease is cleared first, so only the local check decides the active features.
        LicenseService.Instance.ClearCloudLease();

        bool loaded = LicenseService.Instance.VerifyFromFileAndSet(_licensePath, _assemblyMajorVersion, out var status);
        if (loaded)
        {
          string ignoredClearError;
          LicenseActivationPreferenceStore.TryClearExpiredKeyHash(out ignoredClearError);
          Log($"Local license active ({reason}). {status}");
          PersistSnapshot(reason + "-local");
          ToolpathsDebugLog.Write($"Local license applied ({reason}) status={status}");
        }
        else
        {
          Log($"Local license not found ({reason}). {status}");
          ToolpathsDebugLog.Write($"Local license missing ({reason}) status={status}");
          // Expiry is found by the word "expired" in the status text, not by a separate result
          // code.
          if (IsExpiredStatus(status))
          {
            string keyText = LicenseIO.ReadSanitizedKey(_licensePath);
            string keyHash = LicenseActivationPreferenceStore.ComputeKeyHash(keyText);
            string last = LicenseActivationPreferenceStore.GetLastExpiredKeyHash();
            // Prompts once per expired key. Example: the same expired key at the next startup
            // gives a hash equal to the stored one, so only a log line is written. An empty hash
            // is never stored, so it prompts every time.
            if (string.IsNullOrEmpty(keyHash) || !string.Equals(keyHash, last, StringComparison.Ordinal))
            {
              if (!string.IsNullOrEmpty(keyHash))
                LicenseActivationPreferenceStore.TrySetLastExpiredKeyHash(keyHash, out var ignoredSetError);
              HandleLocalExpiry(status);
            }
            else
            {
              Log("Local license expired; prompt already shown for this key.");
            }
          }
        }
      }
      catch (Exception ex)
      {
        Log($"Local license error ({reason}): {ex.Message}");
        ToolpathsDebugLog.Write($"Local license error: {ex.Message}");
      }
    }

    private void BeginCloudZooFlow(string reason)
    {
      Log($"Initializing Cloud Zoo licensing ({reason}) for product {Id}.");
      _cloudActivationPending = true;
      // The return value only says whether the request went out; the lease arrives later through
      // OnLeaseChanged.
      bool requested = GetLicense(LicenseCapabilities.SupportsRhinoAccounts, null, OnValidateProductKey, OnLeaseChanged);
      Log(requested ? "Cloud Zoo lease request dispatched." : "Failed to dispatch Cloud Zoo lease request (offline or unsupported).");
      ToolpathsDebugLog.Write($"GetLicense dispatched ({reason}): {requested}");
      // A request that cannot be sent is handled at once as a cloud failure, which clears the
      // pending flag.
      if (!requested) HandleCloudFailure("cloud-request-failed");
    }

    private void DisableLicensing(string reason)
    {
      try
      {
        LicenseService.Instance.ClearCloudLease();
        LicenseService.Instance.Clear();
        PersistSnapshot(reason + "-disabled");
        Log("Licensing disabled for this session; no activation attempts will be made.");
        ToolpathsDebugLog.Write("Licensing disabled by user.");
      }
      catch (Exception ex)
      {
        Log("Disable licensing error: " + ex.Message);
        ToolpathsDebugLog.Write("Disable licensing error: " + ex.Message);
      }
    }

    private void HandleCloudFailure(string reason)
    {
      // Checks run before the flag work, so a prompt is never queued during shutdown or while
      // another one is running.
      if (_shutdown) return;
      if (_handlingCloudFailure) return;
      // The pending flag is read and reset together, so a cloud attempt triggers at most one
      // prompt. Example: the user chose LocalKey and a null lease arrives afterwards, so no prompt
      // is shown.
      bool activationPending = _cloudActivationPending;
      _cloudActivationPending = false;
      if (LicenseActivationPreferenceStore.GetSavedMode() != LicenseActivationMode.CloudZoo && !activationPending) return;
      // Cleared in the finally block inside the UI action, or in the outer catch if queuing the
      // action throws, so the guard cannot stay stuck.
      _handlingCloudFailure = true;
      try
      {
        RhinoApp.InvokeOnUiThread(new Action(() =>
        {
          try
          {
            Log("Cloud licensing failure detected (" + reason + "); prompting user.");
            ShowLicensingDialog(
              forcePrompt: true,
              source: reason,
              statusMessage: "Cloud Zoo could not provide a valid license. Retry with your Rhino account or enter a local/trial key.",
              statusIsError: true
            );
          }
          catch (Exception ex)
          {
            Log("Cloud failure prompt error: " + ex.Message);
          }
          finally
          {
            _handlingCloudFailure = false;
          }
        }));
      }
      catch
      {
        _handlingCloudFailure = false;
      }
    }

    private void HandleLocalExpiry(string status)
    {
      // Same guard pattern as cloud failures, with its own flag, so an expiry prompt and a cloud
      // prompt do not block each other.
      if (_shutdown) return;
      if (_handlingLocalExpiry) return;
      _handlingLocalExpiry = true;
      try
      {
        RhinoApp.InvokeOnUiThread(new Action(() =>
        {
          try
          {
            Log("Local license expired; prompting user for new key.");
            // Uses the status text as the dialog message and falls back to a generic line when it
            // is blank.
            string message = string.IsNullOrWhiteSpace(status)
              ? "Local license expired. Please enter a new key."
              : status;
            ShowLicensingDialog(
              forcePrompt: true,
              source: "local-expired",
              statusMessage: message,
              statusIsError: true
            );
          }
          catch (Exception ex)
          {
            Log("Local expiry prompt error: " + ex.Message);
          }
          finally
          {
            _handlingLocalExpiry = false;
          }
        }));
      }
      catch
      {
        _handlingLocalExpiry = false;
      }
    }

    /// <summary>
    /// Builds the dialog from the current snapshot, the service info and whether any key exists.
    /// The owner is the Rhino main window, then the Eto main form, else none. Any exception returns
    /// null, which ShowLicensingDialog treats as a cancel.
    /// </summary>
    private LicensingDialogSelection PromptForMode(LicenseActivationMode initialMode, string source, string statusMessage, bool statusIsError)
    {
      try
      {
        var dialog = new LicensingChoiceDialog(
          initialMode,
          LicenseService.Instance.GetSnapshot(),
          LicenseService.Instance.GetInfo(),
          LicenseIO.ReadAllKeys(_licensePath).Count > 0,
          statusMessage,
          statusIsError
        );
        var owner = RhinoEtoApp.MainWindow;
        if (owner == null)
        {
          owner = Eto.Forms.Application.Instance?.MainForm;
        }
        if (owner != null)
        {
          try
          {
            // Errors while raising or focusing the owner are ignored, so the dialog still opens.
            owner.BringToFront();
            owner.Focus();
          }
          catch { }
          return dialog.ShowModal(owner);
        }
        else
        {
          return dialog.ShowModal();
        }
      }
      catch (Exception ex)
      {
        Log("Licensing dialog error (" + source + "): " + ex.Message);
        return null;
      }
    }

    private static ValidateResult OnValidateProductKey(string productKey, out LicenseData licenseData)
    {
      licenseData = null;
      return default(ValidateResult);
    }

    /// <summary>
    /// Example: "fdm, cnc" gives Fdm|Cnc; "ALL" gives the full mask; "FDM FOO" gives Fdm and logs
    /// FOO; "FOO" alone logs FOO and gives None. A blank edition gives None without logging.
    /// </summary>
    private static FeatureFlags ParseEditionToFeatures(string edition)
    {
      if (string.IsNullOrWhiteSpace(edition)) return FeatureFlags.None;
      FeatureFlags flags = FeatureFlags.None;
      List<string> seenTokens = null;
      bool matchedTokens = false;
      var parts = edition.Split(EditionSeparators, StringSplitOptions.RemoveEmptyEntries);
      foreach (var raw in parts)
      {
        var token = raw.Trim();
        FeatureFlags mapped;
        if (EditionMap.TryGetValue(token, out mapped))
        {
          flags |= mapped;
          matchedTokens = true;
          continue;
        }

        if (seenTokens == null) seenTokens = new List<string>();
        seenTokens.Add(token);
      }

      if (seenTokens != null && seenTokens.Count > 0)
        Log("Unexpected edition tokens: " + string.Join(", ", seenTokens) + ".");

      if (!matchedTokens) return FeatureFlags.None;
      // Masked so that only supported cloud features can come from a lease.
      return flags & SupportedCloudFeatures;
    }

    private static DateTime? NormalizeLeaseExpiration(DateTime expiration)
    {
      // MinValue and MaxValue mean the lease has no end date, shown as null.
      if (expiration == DateTime.MinValue || expiration == DateTime.MaxValue)
        return null;

      if (expiration.Kind == DateTimeKind.Utc)
        return expiration;

      if (expiration.Kind == DateTimeKind.Local)
        return expiration.ToUniversalTime();

      // An Unspecified kind is taken as UTC as it stands, with no time-zone shift.
      return DateTime.SpecifyKind(expiration, DateTimeKind.Utc);
    }

    private static void Log(string message)
    {
      // Errors are swallowed so logging can never break lease handling or shutdown.
      try { RhinoApp.WriteLine($"{LogPrefix} {message}"); } catch { }
    }

    private static bool IsExpiredStatus(string status)
    {
      if (string.IsNullOrWhiteSpace(status)) return false;
      // Case-insensitive substring test; "Key EXPIRED" matches and blank text never does.
      return status.IndexOf("expired", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    private void RegisterCallbacks()
    {
      if (_callbacksRegistered) return;
      try
      {
        // Any earlier registration under the same name is removed first, so registrations do not
        // stack.
        RemoveNamedCallbackIfSupported(RequestCallbackName);
        HostUtils.RegisterNamedCallback(RequestCallbackName, OnSyncRequest);
        _callbacksRegistered = true;
      }
      catch (Exception ex)
      {
        Log("Failed to register sync callback: " + ex.Message);
      }
    }

    private static void RemoveNamedCallbackIfSupported(string callbackName)
    {
      try
      {
        // Looked up at run time; if HostUtils has no such method, removal is skipped without
        // error.
        var remove = typeof(HostUtils).GetMethod("RemoveNamedCallback", new Type[] { typeof(string) });
        if (remove != null)
          remove.Invoke(null, new object[] { callbackName });
      }
      catch { }
    }

    private static bool ShouldInitializeCloudZoo()
    {
      return CloudZooEnabled;
    }

    private void OnSyncRequest(object sender, NamedParametersEventArgs e)
    {
      // Replies to a resync request with a broadcast of the current snapshot.
      if (_shutdown) return;
      try
      {
        BroadcastSnapshot(null, "sync-request");
      }
      catch (Exception ex)
      {
        Log("Sync request error: " + ex.Message);
      }
    }

    private void OnLicenseChanged(object sender, LicenseChangedEventArgs e)
    {
      if (_shutdown) return;
      try
      {
        // Broadcasts on the UI thread. _shutdown is checked again inside, because shutdown can
        // happen before the queued action runs. If queuing throws, it broadcasts directly on the
        // calling thread.
        RhinoApp.InvokeOnUiThread(new Action(() =>
        {
          if (_shutdown) return;
          try
          {
            BroadcastSnapshot(e?.Snapshot, "change");
          }
          catch (Exception ex)
          {
            Log($"Broadcast error: {ex.Message}");
          }
        }));
      }
      catch
      {
        // If UI access fails, fall back to direct broadcast.
        if (_shutdown) return;
        try
        {
          BroadcastSnapshot(e?.Snapshot, "change");
        }
        catch (Exception ex)
        {
          Log($"Broadcast error: {ex.Message}");
        }
      }
    }

    /// <summary>
    /// A null snapshot means "read the current one". Feature flags are sent as ints and the expiry
    /// as an ISO 8601 round-trip string, or empty when there is none; the arguments are disposed
    /// after the callback. The snapshot file is then saved or deleted, as in PersistSnapshot.
    /// </summary>
    private void BroadcastSnapshot(LicenseSnapshot snapshot, string reason)
    {
      try
      {
        var snap = snapshot ?? LicenseService.Instance.GetSnapshot();
        using (var args = new NamedParametersEventArgs())
        {
          args.Set("reason", reason ?? string.Empty);
          args.Set("features", (int)snap.ActiveFeatures);
          args.Set("cloudFeatures", (int)snap.CloudFeatures);
          args.Set("hasCloud", snap.CloudFeatures != FeatureFlags.None);
          string expiryUtc = snap.CloudLeaseExpiryUtc.HasValue
            ? snap.CloudLeaseExpiryUtc.Value.ToString("O")
            : string.Empty;
          args.Set("expiryUtc", expiryUtc);
          HostUtils.ExecuteNamedCallback(BroadcastCallbackName, args);
        }
        // When no local or cloud features are active, the file is deleted rather than saved as an
        // empty snapshot.
        if (snap.ActiveFeatures == FeatureFlags.None && snap.CloudFeatures == FeatureFlags.None)
          LicenseSnapshotPersistence.DeleteSnapshot(_licensePath);
        else
          LicenseSnapshotPersistence.SaveSnapshot(snap, _licensePath, reason ?? string.Empty);

        ToolpathsDebugLog.Write($"BroadcastSnapshot reason={reason} active={snap.ActiveFeatures} cloud={snap.CloudFeatures}");
      }
      catch (Exception ex)
      {
        Log("Broadcast snapshot error: " + ex.Message);
        ToolpathsDebugLog.Write("Broadcast snapshot error: " + ex.Message);
      }
    }
    /// <summary>
    /// Saves or deletes the snapshot file without broadcasting; a null snapshot does nothing.
    /// </summary>
    internal void PersistSnapshot(string reason)
    {
      try
      {
        var snap = LicenseService.Instance.GetSnapshot();
        if (snap != null)
        {
          if (snap.ActiveFeatures == FeatureFlags.None && snap.CloudFeatures == FeatureFlags.None)
          {
            LicenseSnapshotPersistence.DeleteSnapshot(_licensePath);
            ToolpathsDebugLog.Write("PersistSnapshot reason=" + reason + " -> deleted snapshot");
          }
          else
          {
            LicenseSnapshotPersistence.SaveSnapshot(snap, _licensePath, reason ?? string.Empty);
            ToolpathsDebugLog.Write($"PersistSnapshot reason={reason} active={snap.ActiveFeatures} cloud={snap.CloudFeatures}");
          }
        }
      }
      catch (Exception ex)
      {
        Log("Persist snapshot error: " + ex.Message);
        ToolpathsDebugLog.Write("Persist snapshot error: " + ex.Message);
      }
    }
  }
}
