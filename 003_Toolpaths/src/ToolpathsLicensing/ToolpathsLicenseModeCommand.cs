/*
 * Shows an Eto dialog that lets the user license TOOLPATHS with a local or trial key or with a
 * Rhino account (Cloud Zoo), remove installed local keys, or switch licensing off and on again.
 * The dialog returns a LicensingDialogSelection, or null when cancelled. Local activation runs on
 * a worker task while a busy flag locks the controls and blocks closing. UpdateModeState works out
 * every control's text, visibility and enabled state from the dialog's fields, so it is called
 * again after each change to those fields. The ToolpathsLicenseMode command hands off to the
 * plugin's ShowLicensingDialog and maps its boolean result to a Rhino command result.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.UI;
using Toolpaths.Licensing;
using DialogResult = Eto.Forms.DialogResult;

namespace ToolpathsLicensing
{
    /// <summary>
    /// Result of the dialog: the chosen mode, and whether a license is already in effect for that
    /// mode rather than only chosen.
    /// </summary>
    internal sealed class LicensingDialogSelection
    {
        public LicenseActivationMode Mode { get; set; }
        public bool ActivationCompleted { get; set; }
    }

    /// <summary>
    /// Outcome of a local activation run on a worker thread; on failure Message is shown in the
    /// status panel.
    /// </summary>
    internal sealed class LocalActivationAttempt
    {
        public bool Success { get; set; }
        public string Message { get; set; } = string.Empty;
    }

    internal sealed class LicensingChoiceDialog : Dialog<LicensingDialogSelection>
    {
        private readonly RadioButton _cloudRadio;
        private readonly RadioButton _localRadio;
        private readonly TextBox _keyBox;
        private readonly Panel _localPanel;
        private readonly Panel _currentPanel;
        private readonly Panel _statusPanel;
        private readonly Label _statusLabel;
        private readonly Button _clearButton;
        private readonly Button _disableButton;
        private readonly Button _enableButton;
        private readonly Button _primaryButton;
        private readonly Button _cancelButton;
        /// <summary>
        /// These two flags are not readonly because OnClearLocalKeys resets them after removing the
        /// keys; the cloud flag and initial mode stay fixed for the dialog's lifetime.
        /// </summary>
        private bool _localAlreadyActive;
        private bool _hasInstalledLocalKeys;
        private readonly bool _cloudAlreadyActive;
        private readonly LicenseActivationMode _initialMode;
        private bool _licensingDisabled;
        /// <summary>
        /// True while an activation task is running; it disables the controls, makes the primary
        /// action a no-op and cancels any attempt to close.
        /// </summary>
        private bool _busy;

        public LicensingChoiceDialog(
            LicenseActivationMode initialMode,
            LicenseSnapshot snapshot,
            LicenseInfo info,
            bool hasInstalledLocalKeys,
            string initialStatus = null,
            bool statusIsError = false)
        {
            _initialMode = initialMode;
            _licensingDisabled = initialMode == LicenseActivationMode.Disabled;
            _localAlreadyActive = HasActiveLocalLicense(snapshot);
            _hasInstalledLocalKeys = hasInstalledLocalKeys;
            // Cloud counts as active when the snapshot carries any cloud feature flag; a null
            // snapshot means not active.
            _cloudAlreadyActive = snapshot != null && snapshot.CloudFeatures != FeatureFlags.None;
            Title = "TOOLPATHS Licensing";
            Padding = new Eto.Drawing.Padding(18);
            MinimumSize = new Eto.Drawing.Size (480, 330);
            Resizable = true;

            var title = new Label { Text = "Activate TOOLPATHS", Font = new Eto.Drawing.Font(Eto.Drawing.SystemFont.Bold, 13) };
            var description = new Label
            {
                Text = "Choose how you want to activate TOOLPATHS.",
                Wrap = WrapMode.Word
            };
            string summary = BuildCurrentSummary(snapshot, info);
            _currentPanel = new Panel
            {
                Visible = !string.IsNullOrEmpty(summary),
                Padding = new Eto.Drawing.Padding(8),
                BackgroundColor = Eto.Drawing.Colors.WhiteSmoke,
                Content = new Label { Text = summary, Wrap = WrapMode.Word }
            };
            _localRadio = new RadioButton { Text = "License key — local or trial" };
            // Constructing with _localRadio puts both buttons in one group, so checking one
            // unchecks the other.
            _cloudRadio = new RadioButton(_localRadio) { Text = "Rhino account — Cloud Zoo" };
            if (initialMode == LicenseActivationMode.CloudZoo) _cloudRadio.Checked = true;
            else _localRadio.Checked = true;

            _keyBox = new TextBox();
            // Typing a non-blank key switches the selection to the local option so the typed key
            // is what gets activated.
            _keyBox.TextChanged += (_, __) =>
            {
                if (!_busy && !string.IsNullOrWhiteSpace(_keyBox.Text)) _localRadio.Checked = true;
                UpdateModeState();
            };
            var localContent = new DynamicLayout
            {
                Spacing = new Eto.Drawing.Size(0, 5),
                Padding = new Eto.Drawing.Padding(22, 5, 0, 8)
            };
            localContent.Add(new Label
            {
                Text = "Use a trial, standalone, or volume key. Works without a Rhino account.",
                Wrap = WrapMode.Word
            });
            localContent.Add(new Label { Text = "License key" });
            localContent.Add(_keyBox);
            _localPanel = new Panel { Content = localContent };

            var cloudContent = new DynamicLayout
            {
                Spacing = new Eto.Drawing.Size(0, 4),
                Padding = new Eto.Drawing.Padding(22, 5, 0, 8)
            };
            cloudContent.Add(new Label
            {
                Text = "Use a license assigned to your Rhino account. Occasional internet access is required.",
                Wrap = WrapMode.Word
            });
            var cloudPanel = new Panel { Content = cloudContent };

            _localRadio.CheckedChanged += (_, __) => UpdateModeState();
            _cloudRadio.CheckedChanged += (_, __) => UpdateModeState();

            _statusLabel = new Label { TextColor = Eto.Drawing.Colors.DarkSlateGray, Wrap = WrapMode.Word };
            _statusPanel = new Panel
            {
                Visible = false,
                Content = _statusLabel,
                Padding = new Eto.Drawing.Padding(8),
                BackgroundColor = Eto.Drawing.Colors.WhiteSmoke
            };

            _clearButton = new Button { Text = "Remove local licenses…" };
            _clearButton.Click += OnClearLocalKeys;
            _disableButton = new Button
            {
                Text = "Disable licensing…",
                ToolTip = "Stops license checks and startup prompts. Licensed TOOLPATHS features will be unavailable until licensing is enabled again."
            };
            _disableButton.Click += OnDisableLicensing;
            _enableButton = new Button { Text = "Enable licensing" };
            _enableButton.Click += OnEnableLicensing;
            _primaryButton = new Button();
            _primaryButton.Click += OnPrimaryAction;
            // The summary is empty when no feature is active, so the cancel button reads "Not now"
            // for a first-time prompt and "Cancel" when a license already exists.
            _cancelButton = new Button { Text = summary.Length == 0 ? "Not now" : "Cancel" };
            // A null result tells the caller that no selection was made.
            _cancelButton.Click += (_, __) => Close(null);
            DefaultButton = _primaryButton;
            AbortButton = _cancelButton;
            // Cancels every close while busy, including the abort button and the window's close
            // box, so the dialog stays open until the activation task finishes.
            Closing += (_, args) =>
            {
                if (_busy) args.Cancel = true;
            };
            var content = new DynamicLayout
            {
                Spacing = new Eto.Drawing.Size(0, 2),
                Padding = new Eto.Drawing.Padding(0, 8, 0, 4)
            };
            content.Add(_localRadio);
            content.Add(_localPanel);
            content.Add(_cloudRadio);
            content.Add(cloudPanel);
            var buttons = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                HorizontalContentAlignment = HorizontalAlignment.Right,
                Spacing = 6,
                Items =
                {
                    _clearButton,
                    _disableButton,
                    _enableButton,
                    null,
                    _cancelButton,
                    _primaryButton
                }
            };
            var dialogLayout = new DynamicLayout { Spacing = new Eto.Drawing.Size(7, 7) };
            dialogLayout.Add(title);
            dialogLayout.Add(description);
            dialogLayout.Add(_currentPanel);
            dialogLayout.Add(content);
            dialogLayout.Add(_statusPanel);
            dialogLayout.Add(null);
            dialogLayout.Add(buttons);
            Content = dialogLayout;

            // The initial status is set before UpdateModeState so the status panel starts out
            // visible.
            if (!string.IsNullOrWhiteSpace(initialStatus)) SetStatus(initialStatus, statusIsError);
            UpdateModeState();
            // The key box gets focus only when a key is actually expected: licensing enabled,
            // local option chosen and no local license active yet.
            Shown += (_, __) =>
            {
                if (!_licensingDisabled && _localRadio.Checked && !_localAlreadyActive) _keyBox.Focus();
            };
        }

        /// <summary>
        /// Async void event handler; every exception from the activation call is caught below so
        /// none escapes the handler.
        /// </summary>
        private async void OnPrimaryAction(object sender, EventArgs e)
        {
            if (_busy || _licensingDisabled) return;
            if (_cloudRadio.Checked)
            {
                // Choosing the cloud option closes at once without activating anything here;
                // ActivationCompleted is true only when cloud features were already active and the
                // dialog opened in CloudZoo mode.
                Close(new LicensingDialogSelection
                {
                    Mode = LicenseActivationMode.CloudZoo,
                    ActivationCompleted = _cloudAlreadyActive && _initialMode == LicenseActivationMode.CloudZoo
                });
                return;
            }

            string key = (_keyBox.Text ?? string.Empty).Trim();
            // A blank key with an already active local license in LocalKey mode means nothing
            // needs to change, matching the "Done" label.
            if (string.IsNullOrWhiteSpace(key) && _localAlreadyActive &&
                _initialMode == LicenseActivationMode.LocalKey)
            {
                Close(new LicensingDialogSelection { Mode = LicenseActivationMode.LocalKey, ActivationCompleted = true });
                return;
            }
            // A blank key is an error only when no keys are installed; with installed keys it
            // falls through and activates the installed license instead.
            if (string.IsNullOrWhiteSpace(key) && !_hasInstalledLocalKeys)
            {
                SetStatus("Enter a license key.", true);
                _keyBox.Focus();
                return;
            }

            // The busy state is set before awaiting and cleared in finally, so the controls come
            // back even when activation throws.
            SetBusy(true);
            SetStatus("Checking license…", false);
            LocalActivationAttempt attempt;
            try
            {
                var plugin = ToolpathsLicensingPlugin.Instance;
                if (plugin == null) throw new InvalidOperationException("The TOOLPATHS licensing service is not available.");
                attempt = string.IsNullOrWhiteSpace(key)
                    ? await Task.Run(() => plugin.ActivateInstalledLocalLicenseFromDialog())
                    : await Task.Run(() => plugin.ActivateLocalKeyFromDialog(key));
            }
            catch (Exception ex)
            {
                // An exception becomes a failed attempt, so it is reported in the status panel
                // like any other activation failure.
                attempt = new LocalActivationAttempt { Success = false, Message = "Could not activate the license: " + ex.Message };
            }
            finally { SetBusy(false); }
            // On failure the dialog stays open and the key text is selected so the user can retype
            // it.
            if (!attempt.Success)
            {
                SetStatus(attempt.Message, true);
                _keyBox.SelectAll();
                _keyBox.Focus();
                return;
            }
            Close(new LicensingDialogSelection { Mode = LicenseActivationMode.LocalKey, ActivationCompleted = true });
        }

        private void UpdateModeState()
        {
            // Returns early if called before the constructor has created these controls.
            if (_primaryButton == null || _localPanel == null) return;
            bool controlsDisabled = _licensingDisabled || _busy;
            bool localSelected = _localRadio.Checked;
            _localPanel.Visible = localSelected;
            _keyBox.Enabled = !controlsDisabled && localSelected;
            _localRadio.Enabled = !controlsDisabled;
            _cloudRadio.Enabled = !controlsDisabled;
            if (localSelected)
            {
                bool hasTypedKey = !string.IsNullOrWhiteSpace(_keyBox.Text);
                _primaryButton.Text = (hasTypedKey || !_localAlreadyActive ||
                    _initialMode != LicenseActivationMode.LocalKey) && (hasTypedKey || !_hasInstalledLocalKeys)
                    ? "Activate license"
                    : hasTypedKey || !_localAlreadyActive || _initialMode != LicenseActivationMode.LocalKey ? "Use installed license" : "Done";
                // Enabled only when the click has something to do: a typed key, installed keys to
                // activate, or an active local license to confirm.
                _primaryButton.Enabled = !controlsDisabled && (hasTypedKey || _hasInstalledLocalKeys ||
                    (_localAlreadyActive && _initialMode == LicenseActivationMode.LocalKey));
            }
            else
            {
                // "Done" only when the cloud license was already in effect at opening; otherwise
                // the click hands the cloud choice back to the caller.
                _primaryButton.Text = _cloudAlreadyActive && _initialMode == LicenseActivationMode.CloudZoo
                    ? "Done" : "Continue with Rhino";
                _primaryButton.Enabled = !controlsDisabled;
            }
            _clearButton.Enabled = !controlsDisabled && _hasInstalledLocalKeys;
            _cancelButton.Enabled = !_busy;
            // The disable and enable buttons swap places by visibility; only busy disables them,
            // so a disabled-licensing dialog can still be re-enabled.
            _disableButton.Visible = !_licensingDisabled;
            _disableButton.Enabled = !_busy;
            _enableButton.Visible = _licensingDisabled;
            _enableButton.Enabled = !_busy;
        }

        private void SetBusy(bool busy)
        {
            _busy = busy;
            UpdateModeState();
        }

        private void SetStatus(string message, bool isError)
        {
            _statusLabel.TextColor = isError ? Eto.Drawing.Colors.IndianRed : Eto.Drawing.Colors.DarkGreen;
            // Errors get a fixed prefix and red text; other messages are green with no prefix.
            _statusLabel.Text = (isError ? "License not activated: " : string.Empty) + message;
            // An empty or blank message hides the status panel.
            _statusPanel.Visible = !string.IsNullOrWhiteSpace(message);
        }

        private void OnClearLocalKeys(object sender, EventArgs e)
        {
            var answer = MessageBox.Show(this,
                "Remove all installed local TOOLPATHS license keys from this computer?",
                "Remove local licenses",
                MessageBoxButtons.YesNo, MessageBoxType.Warning, MessageBoxDefaultButton.Default);
            if (answer != DialogResult.Yes) return;
            string error;
            // If removing the keys fails, the in-memory license state and saved snapshot are left
            // untouched.
            if (!LicenseIO.TryClearAll(out error))
            {
                SetStatus("Could not remove the local licenses: " + error, true);
                return;
            }
            // The service is cleared first, then the snapshot is persisted with a label naming
            // this action.
            LicenseService.Instance.Clear();
            ToolpathsLicensingPlugin.Instance?.PersistSnapshot("dialog-clear-local");
            SetStatus("Local licenses removed.", false);
            _localAlreadyActive = false;
            _hasInstalledLocalKeys = false;
            // The current-license summary is hidden unless the cloud license still covers it.
            if (!_cloudAlreadyActive) _currentPanel.Visible = false;
            _clearButton.Enabled = false;
        }

        private void OnDisableLicensing(object sender, EventArgs e)
        {
            var answer = MessageBox.Show(this,
                "Disable TOOLPATHS licensing on this computer?\n\nTOOLPATHS will stop checking for a license and will not show licensing prompts at startup. Licensed features will be unavailable until you run ToolpathsLicenseMode and enable licensing again.",
                "Disable TOOLPATHS licensing",
                MessageBoxButtons.YesNo,
                MessageBoxType.Warning,
                MessageBoxDefaultButton.Default);
            if (answer != DialogResult.Yes) return;
            // Disabling closes the dialog immediately with ActivationCompleted false; nothing else
            // is changed here.
            Close(new LicensingDialogSelection { Mode = LicenseActivationMode.Disabled, ActivationCompleted = false });
        }

        private void OnEnableLicensing(object sender, EventArgs e)
        {
            // Only the dialog's own state changes; the user still has to choose a mode and confirm
            // it.
            _licensingDisabled = false;
            _localRadio.Checked = true;
            SetStatus("Licensing enabled. Enter a key or choose your Rhino account.", false);
            UpdateModeState();
            _keyBox.Focus();
        }

        private static bool HasActiveLocalLicense(LicenseSnapshot snapshot)
        {
            // A local license counts as active if any of the four feature slots is active locally;
            // a null snapshot counts as none.
            return snapshot != null &&
                (HasActiveLocalFeature(snapshot.Fdm) || HasActiveLocalFeature(snapshot.Cnc) ||
                 HasActiveLocalFeature(snapshot.Private) || HasActiveLocalFeature(snapshot.Extra2));
        }
        private static bool HasActiveLocalFeature(FeatureStateSnapshot feature)
        {
            // Active when fully licensed or when a trial is still running, e.g. a trial with
            // LocalTrialEnded false and expiry tomorrow is active; one that expired yesterday, or
            // has no expiry, is not, and LocalTrialEnded true rules the trial out regardless of
            // its date.
            return feature != null &&
                   (feature.LocalFull ||
                    (!feature.LocalTrialEnded && feature.LocalTrialExpiryUtc.HasValue &&
                     feature.LocalTrialExpiryUtc.Value >= DateTime.UtcNow));
        }

        private static string BuildCurrentSummary(LicenseSnapshot snapshot, LicenseInfo info)
        {
            if (snapshot == null || snapshot.ActiveFeatures == FeatureFlags.None) return string.Empty;
            // If any cloud feature is present, the source is reported as the Rhino account even
            // when local features are active too.
            string source = snapshot.CloudFeatures != FeatureFlags.None ? "Rhino account (Cloud Zoo)" : "Local license";
            string features = DescribeFeatures(snapshot.ActiveFeatures);
            // DateTime.MinValue and MaxValue both stand for no expiry, as does missing info.
            string expiry = info == null || info.ExpiresUtc == DateTime.MinValue || info.ExpiresUtc == DateTime.MaxValue
                ? "\nNo expiry"
                : "\nValid until " + info.ExpiresUtc.ToLocalTime().ToString("d", System.Globalization.CultureInfo.CurrentCulture);
            // For example, active Fdm|Cnc from a local key that expires at some date gives
            // "Current license\nLocal license · FDM, CNC enabled\nValid until" followed by that
            // date in the current culture's short date format.
            return "Current license\n" + source + " · " + features + " enabled" + expiry;
        }

        private static string DescribeFeatures(FeatureFlags flags)
        {
            var names = new List<string>();
            if ((flags & FeatureFlags.Fdm) != 0) names.Add("FDM");
            if ((flags & FeatureFlags.Cnc) != 0) names.Add("CNC");
            if ((flags & FeatureFlags.Private) != 0) names.Add("Private");
            if ((flags & FeatureFlags.Extra2) != 0) names.Add("Extra2");
            // Names are listed in a fixed order (FDM, CNC, Private, Extra2), whatever the order of
            // the flags; no set flag gives "No features".
            return names.Count == 0 ? "No features" : string.Join(", ", names);
        }
    }

    public class ToolpathsLicenseModeCommand : Rhino.Commands.Command
    {
        /// <summary>
        /// Instance always refers to the most recently constructed command.
        /// </summary>
        public ToolpathsLicenseModeCommand() { Instance = this; }
        public static ToolpathsLicenseModeCommand Instance { get; private set; }
        public override string EnglishName => "ToolpathsLicenseMode";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var plugin = ToolpathsLicensingPlugin.Instance;
            // Without the plugin instance the command fails instead of showing the dialog.
            if (plugin == null) return Result.Failure;
            // A true result from the plugin means success; any other outcome is reported to Rhino
            // as a cancel.
            return plugin.ShowLicensingDialog(true, "command") ? Result.Success : Result.Cancel;
        }
    }
}
