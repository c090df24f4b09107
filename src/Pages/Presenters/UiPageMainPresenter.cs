/*
 * Turns patcher and login events into state for the launcher's main page, and resolves what the
 * play button should offer. The facades raise events and hold current progress, size, version and
 * log values; handlers copy these into the view and update shared runtime state such as
 * cancel-requested, validating, update-completed and the pending patch action. A private override,
 * combined with log-text matching, chooses the progress title and status line. Failure handlers
 * reduce exceptions or messages to one short user-facing sentence. Bind must run before any events
 * arrive, and Unbind removes the same handlers again.
 */
using Launcher.Auth;
using Launcher.UI.Architecture;
using MHLab.Patch.Core.Utilities;
using System;
using System.Globalization;

namespace Launcher.UI.Pages.Presenters
{
    /// <summary>
    /// Expects a non-null view and runtime state, because their members are called without null
    /// checks; either facade may be null, and every facade read has a fallback for that case.
    /// </summary>
    public sealed class UiPageMainPresenter
    {
        private readonly IUiPageMainView _view;
        private readonly IUiPageMainRuntimeState _state;
        private readonly ILauncherUiFacade _launcherFacade;
        private readonly IAuthFacade _authFacade;
        /// <summary>
        /// Guards Bind and Unbind so that calling either one twice cannot subscribe a handler twice
        /// or unsubscribe a handler that was never added.
        /// </summary>
        private bool _isBound;
        private const string InternetProblemErrorText = "Internet problem. Check your connection and try again.";
        private const string GenericOperationErrorText = "Something went wrong. Please try again.";
        private const string FileInterferenceErrorText = "Download failed. Antivirus or another app may be blocking game files. Add the folder to exceptions and retry.";
        /// <summary>
        /// Limit applied by SanitizeUserFacingErrorText: longer text is cut to 157 characters,
        /// trimmed, and given "..." so it stays within 160.
        /// </summary>
        private const int MaxUserFacingErrorLength = 160;
        /// <summary>
        /// Set when a patch action starts, when validation starts, or by log text; while it is not
        /// None it decides the operation, ranking below validating and below log text that starts
        /// with "Updating". None means the pending action and the log decide.
        /// </summary>
        private UiMainProgressOperation _progressOperationOverride = UiMainProgressOperation.None;
        /// <summary>
        /// These three caches hold the latest log, size-progress and speed text so
        /// RefreshProgressTexts can rebuild the info line from any single change. "0B/0B" and
        /// "0B/s" are placeholders, and ComposeUpdateInfoText reads them as meaning there is no
        /// download telemetry.
        /// </summary>
        private string _currentLogText = string.Empty;
        private string _currentSizeProgressText = "0B/0B";
        private string _currentDownloadSpeedText = "0B/s";

        public UiPageMainPresenter(IUiPageMainView view, IUiPageMainRuntimeState state, ILauncherUiFacade launcherFacade, IAuthFacade authFacade)
        {
            _view = view;
            _state = state;
            _launcherFacade = launcherFacade;
            _authFacade = authFacade;
        }

        /// <summary>
        /// Subscribes one handler per facade event; a facade that is null is skipped, so its events
        /// are never observed.
        /// </summary>
        public void Bind()
        {
            if (_isBound)
            {
                return;
            }

            if (_launcherFacade != null)
            {
                _launcherFacade.OnUpdateRequired += OnUpdateRequired;
                _launcherFacade.OnUpdateCompleted += OnUpdateCompleted;
                _launcherFacade.OnUpdateCancelRequested += OnUpdateCancelRequested;
                _launcherFacade.OnUpdateCanceled += OnUpdateCanceled;
                _launcherFacade.OnUpdateFailed += OnUpdateFailed;
                _launcherFacade.OnUpdatePrecheckFailed += OnUpdatePrecheckFailed;
                _launcherFacade.OnValidationStarted += OnValidationStarted;
                _launcherFacade.OnValidationProgress += OnValidationProgress;
                _launcherFacade.OnValidationCompleted += OnValidationCompleted;
                _launcherFacade.OnValidationCancelRequested += OnValidationCancelRequested;
                _launcherFacade.OnValidationCanceled += OnValidationCanceled;
                _launcherFacade.OnValidationFailed += OnValidationFailed;
                _launcherFacade.OnInstallPathsChanged += OnInstallPathsChanged;
                _launcherFacade.OnUpdateProgressTextChanged += OnUpdateProgressTextChanged;
                _launcherFacade.OnUpdateProgressValueChanged += OnUpdateProgressValueChanged;
                _launcherFacade.OnBuildSizeTextChanged += OnBuildSizeTextChanged;
                _launcherFacade.OnBuildVersionTextChanged += OnBuildVersionTextChanged;
                _launcherFacade.OnSizeProgressTextChanged += OnSizeProgressTextChanged;
                _launcherFacade.OnDownloadSpeedTextChanged += OnDownloadSpeedTextChanged;
                _launcherFacade.OnLogTextChanged += OnLogTextChanged;
            }

            if (_authFacade != null)
            {
                // A login success and a logout both refresh the same two view elements, the player
                // name and the play button.
                _authFacade.OnLoginSuccess += OnLoginStateChanged;
                _authFacade.OnLogoutSuccess += OnLogoutSuccess;
            }

            _isBound = true;
        }

        /// <summary>
        /// Resynchronises the play button, progress bar value, version, size and bar visibility
        /// when the facade says an update is needed; it leaves the progress texts and the error
        /// text untouched.
        /// </summary>
        private void OnUpdateRequired()
        {
            _view.RefreshPlayButtonFromCurrentState();
            _view.SetProgressCompleteState(false);
            _view.SetProgressBarValue(_launcherFacade?.CurrentUpdateProgressValue ?? 0f);
            RefreshBuildVersionText();
            RefreshBuildSizeUi();
            RefreshProgressBarVisibility();
        }

        /// <summary>
        /// Mirrors Bind handler for handler; any event added to Bind must be removed here as well,
        /// or the facade will keep a reference to this presenter.
        /// </summary>
        public void Unbind()
        {
            if (!_isBound)
            {
                return;
            }

            if (_launcherFacade != null)
            {
                _launcherFacade.OnUpdateRequired -= OnUpdateRequired;
                _launcherFacade.OnUpdateCompleted -= OnUpdateCompleted;
                _launcherFacade.OnUpdateCancelRequested -= OnUpdateCancelRequested;
                _launcherFacade.OnUpdateCanceled -= OnUpdateCanceled;
                _launcherFacade.OnUpdateFailed -= OnUpdateFailed;
                _launcherFacade.OnUpdatePrecheckFailed -= OnUpdatePrecheckFailed;
                _launcherFacade.OnValidationStarted -= OnValidationStarted;
                _launcherFacade.OnValidationProgress -= OnValidationProgress;
                _launcherFacade.OnValidationCompleted -= OnValidationCompleted;
                _launcherFacade.OnValidationCancelRequested -= OnValidationCancelRequested;
                _launcherFacade.OnValidationCanceled -= OnValidationCanceled;
                _launcherFacade.OnValidationFailed -= OnValidationFailed;
                _launcherFacade.OnInstallPathsChanged -= OnInstallPathsChanged;
                _launcherFacade.OnUpdateProgressTextChanged -= OnUpdateProgressTextChanged;
                _launcherFacade.OnUpdateProgressValueChanged -= OnUpdateProgressValueChanged;
                _launcherFacade.OnBuildSizeTextChanged -= OnBuildSizeTextChanged;
                _launcherFacade.OnBuildVersionTextChanged -= OnBuildVersionTextChanged;
                _launcherFacade.OnSizeProgressTextChanged -= OnSizeProgressTextChanged;
                _launcherFacade.OnDownloadSpeedTextChanged -= OnDownloadSpeedTextChanged;
                _launcherFacade.OnLogTextChanged -= OnLogTextChanged;
            }

            if (_authFacade != null)
            {
                _authFacade.OnLoginSuccess -= OnLoginStateChanged;
                _authFacade.OnLogoutSuccess -= OnLogoutSuccess;
            }

            _isBound = false;
        }

        /// <summary>
        /// Intents that are not listed fall through and do nothing.
        /// </summary>
        public void HandleIntent(UiPageMainIntent intent)
        {
            switch (intent)
            {
                case UiPageMainIntent.RefreshUi:
                    // RefreshUi pulls every current value from the facade, because no events may
                    // have fired since the page was last shown; null or blank size and speed fall
                    // back to the placeholders.
                    _view.SetProgressText(_launcherFacade?.CurrentUpdateProgressText ?? "0%");
                    _view.SetProgressBarValue(_launcherFacade?.CurrentUpdateProgressValue ?? 0f);
                    RefreshBuildVersionText();
                    RefreshBuildSizeUi();
                    RefreshProgressBarVisibility();
                    _view.RefreshPlayerNameText();
                    _view.RefreshPlayButtonFromCurrentState();
                    _currentLogText = _launcherFacade?.CurrentLogText ?? string.Empty;
                    _currentSizeProgressText = string.IsNullOrWhiteSpace(_launcherFacade?.CurrentSizeProgressText)
                        ? "0B/0B"
                        : _launcherFacade.CurrentSizeProgressText;
                    _currentDownloadSpeedText = string.IsNullOrWhiteSpace(_launcherFacade?.CurrentDownloadSpeedText)
                        ? "0B/s"
                        : _launcherFacade.CurrentDownloadSpeedText;
                    RefreshProgressTexts();
                    return;

                case UiPageMainIntent.PlayClicked:
                    // Forget starts the async play flow without awaiting it, so HandleIntent
                    // returns at once and the flow continues through its awaits.
                    StartPlayFlowAsync().Forget();
                    return;

                case UiPageMainIntent.CancelClicked:
                    HandleCancelClicked();
                    return;
            }
        }

        /// <summary>
        /// Decides what one Play click means: stop a running game, launch an up-to-date one, or
        /// begin an install or update. A click while the game is stopping does nothing.
        /// </summary>
        private async Cysharp.Threading.Tasks.UniTaskVoid StartPlayFlowAsync()
        {
            // Clears any earlier cancel and pending action first, so a later early return leaves
            // no old cancel state behind.
            _state.SetCancelRequestedValue(false);
            _state.SetPendingPatchActionAfterCancel(UiMainPendingPatchAction.None);

            if (_state.IsStoppingGame())
                return;

            if (_state.IsGameRunning())
            {
                await _state.BeginStopGameAsync();
                return;
            }

            bool hasInstalledGameFiles = _state.HasInstalledGameFiles();
            // A build counts as up to date only when files exist, the facade exists, no update is
            // available and the update check succeeded; a failed check forces the patch path even
            // when nothing is pending.
            bool hasUpToDateInstallation = hasInstalledGameFiles
                && _launcherFacade != null
                && !_launcherFacade.IsUpdateAvailable
                && _launcherFacade.UpdateCheckSucceeded;

            // Parses as (completed and installed) or up-to-date, so a completed update with no
            // files on disk does not launch.
            if (_state.IsUpdateCompleted() && hasInstalledGameFiles || hasUpToDateInstallation)
            {
                _state.SetUpdateCompletedValue(true);
                _view.SetUpdateCompletedValue(true);
                _state.RequestStartApp();
                return;
            }

            // Files on disk mean Update, and no files mean Install. The action is recorded before
            // patching starts, so that after a cancel ResolvePlayButtonState can still offer the
            // same action.
            UiMainPendingPatchAction pendingPatchAction = hasInstalledGameFiles
                ? UiMainPendingPatchAction.Update
                : UiMainPendingPatchAction.Install;

            _state.SetPendingPatchActionAfterCancel(pendingPatchAction);
            // Sets the operation override and clears the cached log, size and speed, so the new
            // run does not show the previous run's text.
            PrepareProgressUiForNewPatchAction(pendingPatchAction);
            _state.SetUpdateCompletedValue(false);
            _view.SetUpdateCompletedValue(false);

            _view.SetProgressCompleteState(false);
            _view.SetProgressText("0%");
            _view.SetProgressBarValue(0f);
            _view.SetProgressBarVisible(true);

            OnPlayStartedOrchestrate();

            // A fresh install that finds partial files goes through full validate-and-repair
            // instead of a normal update. StartLauncherUpdate is then skipped.
            if (pendingPatchAction == UiMainPendingPatchAction.Install && _state.HasPartialInstallArtifacts())
            {
                await _state.RunFullValidateAndRepairAsync();
                return;
            }

            _state.StartLauncherUpdate();
        }

        /// <summary>
        /// A click during game stopping cancels the stop. A first click during patching enters the
        /// cancel-requested UI state and asks for a cancel. A repeat click while a cancel is
        /// already requested only sends the request again.
        /// </summary>
        private void HandleCancelClicked()
        {
            if (_state.IsStoppingGame())
            {
                _state.CancelGameStopping();
                return;
            }

            if (_state.IsCancelRequested())
            {
                _view.SetPlayButtonBusyCanceling();

                if (_state.IsValidating())
                {
                    _state.RequestCancelValidation();
                }
                else
                {
                    _state.RequestCancelUpdate();
                }

                return;
            }

            // Reads whether validation is running before EnterCancelRequestedUiState changes any
            // state, and uses that value to choose which cancel to request.
            bool isValidating = _state.IsValidating();
            EnterCancelRequestedUiState();

            if (isValidating)
            {
                _state.RequestCancelValidation();
            }
            else
            {
                _state.RequestCancelUpdate();
            }
        }
        
        /// <summary>
        /// Shared by the cancel click and by both facade cancel-requested events, so the UI looks
        /// the same no matter which side started the cancel.
        /// </summary>
        private void EnterCancelRequestedUiState()
        {
            _state.SetCancelRequestedValue(true);
            _view.SetPlayButtonBusyCanceling();
            _state.SetUpdateCompletedValue(false);
            _view.SetUpdateCompletedValue(false);
            _view.SetProgressCompleteState(false);
            RefreshProgressBarVisibility();
        }

        private void OnBuildSizeTextChanged(string _)
        {
            RefreshBuildSizeUi();
        }

        /// <summary>
        /// Marks the bar complete only when the text reads 100% or more; lower values never clear
        /// the complete state here.
        /// </summary>
        private void OnUpdateProgressTextChanged(string progressText)
        {
            _view.SetProgressText(progressText);
            RefreshProgressBarVisibility();
            RefreshBuildSizeUi();
            if (IsProgressComplete(progressText))
            {
                _view.SetProgressCompleteState(true);
            }
        }

        private void OnUpdateProgressValueChanged(float progressValue)
        {
            _view.SetProgressBarValue(progressValue);
            RefreshProgressBarVisibility();
            RefreshBuildSizeUi();
        }

        private void OnBuildVersionTextChanged(string buildVersionText)
        {
            RefreshBuildVersionText();
        }

        /// <summary>
        /// Accepts "100%", " 100 % ", "100.0" or any value of at least 100. Example: "99.5%" trims
        /// to "99.5", parses as 99.5, and returns false.
        /// </summary>
        private static bool IsProgressComplete(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return false;

            string trimmed = value.Trim().TrimEnd('%').Trim();

            // Tries the invariant culture first, where "." is the decimal mark. If that fails it
            // tries the current culture, so "100,0" can still reach 100 in a culture that uses a
            // comma. The final string compare handles text that neither parse accepts.
            if (float.TryParse(
                trimmed,
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out float parsedValue))
            {
                return parsedValue >= 100f;
            }

            if (float.TryParse(trimmed, out parsedValue))
                return parsedValue >= 100f;

            return value.Trim().Equals("100%", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Clears the override and the cancel flag but keeps the pending patch action, so the
        /// button can offer the Install or Update that was cancelled.
        /// </summary>
        private void OnUpdateCanceled()
        {
            ResetProgressOperationOverride();
            _state.SetCancelRequestedValue(false);
            _state.SetUpdateCompletedValue(false);
            _view.SetUpdateCompletedValue(false);

            _view.RefreshPlayButtonFromCurrentState();
            _view.SetProgressCompleteState(false);
            _view.SetProgressBarValue(_launcherFacade?.CurrentUpdateProgressValue ?? 0f);
            RefreshBuildVersionText();
            RefreshBuildSizeUi();
            RefreshProgressBarVisibility();
            OnCancelClickedOrchestrate();
        }

        private void OnUpdateCancelRequested()
        {
            EnterCancelRequestedUiState();
        }

        /// <summary>
        /// Clears validating first, even when the completion is then ignored. A completion that
        /// arrives after a cancel was requested changes nothing else, which leaves the canceled
        /// handler to finish the UI.
        /// </summary>
        private void OnUpdateCompleted()
        {
            _state.SetValidatingValue(false);

            if (_state.IsCancelRequested())
                return;

            ResetProgressOperationOverride();
            _state.SetUpdateCompletedValue(true);
            _view.SetUpdateCompletedValue(true);
            // Clearing the pending action lets ResolvePlayButtonState fall through to the
            // up-to-date check, which shows Play.
            _state.SetPendingPatchActionAfterCancel(UiMainPendingPatchAction.None);
            _view.RefreshPlayButtonFromCurrentState();
            _view.SetProgressCompleteState(true);
            _view.SetProgressBarValue(1f);
            RefreshBuildVersionText();
            RefreshBuildSizeUi();
            RefreshProgressBarVisibility();
            OnUpdateCompletedOrchestrate();
        }

        /// <summary>
        /// Unlike cancel, failure clears the pending patch action, and the bar keeps the facade's
        /// last progress value instead of resetting.
        /// </summary>
        private void OnUpdateFailed(Exception exception)
        {
            ResetProgressOperationOverride();
            _state.SetCancelRequestedValue(false);
            _state.SetUpdateCompletedValue(false);
            _view.SetUpdateCompletedValue(false);
            _state.SetPendingPatchActionAfterCancel(UiMainPendingPatchAction.None);
            _view.SetProgressCompleteState(false);

            _view.RefreshPlayButtonFromCurrentState();
            _view.SetProgressBarValue(_launcherFacade?.CurrentUpdateProgressValue ?? 0f);
            RefreshBuildVersionText();
            RefreshBuildSizeUi();
            RefreshProgressBarVisibility();
            OnUpdateFailedOrchestrate(ResolveUserFacingErrorText(exception));
        }

        /// <summary>
        /// Same steps as OnUpdateFailed, except the bar resets to 0 and the reason arrives as plain
        /// text, which goes through the string overload of the error mapping.
        /// </summary>
        private void OnUpdatePrecheckFailed(string message)
        {
            ResetProgressOperationOverride();
            _state.SetCancelRequestedValue(false);
            _state.SetUpdateCompletedValue(false);
            _view.SetUpdateCompletedValue(false);
            _state.SetPendingPatchActionAfterCancel(UiMainPendingPatchAction.None);
            _view.SetProgressCompleteState(false);

            _view.RefreshPlayButtonFromCurrentState();
            _view.SetProgressBarValue(0f);
            RefreshBuildVersionText();
            RefreshBuildSizeUi();
            RefreshProgressBarVisibility();
            OnUpdateFailedOrchestrate(ResolveUserFacingErrorText(message));
        }

        /// <summary>
        /// Sets the Verifying override and the validating flag before any refresh, so the progress
        /// bar shows and the title reads VERIFYING from the first redraw.
        /// </summary>
        private void OnValidationStarted()
        {
            _progressOperationOverride = UiMainProgressOperation.Verifying;
            _state.SetValidatingValue(true);
            _state.SetCancelRequestedValue(false);
            _state.SetUpdateCompletedValue(false);
            _view.SetUpdateCompletedValue(false);
            _view.SetProgressCompleteState(false);

            _view.RefreshPlayButtonFromCurrentState();
            _view.SetProgressBarValue(0f);
            RefreshBuildVersionText();
            RefreshBuildSizeUi();
            RefreshProgressBarVisibility();
            RefreshProgressTexts();
            OnValidationStartedOrchestrate();
        }

        /// <summary>
        /// Writes progress only when total is positive, so total 0 cannot divide by zero. Example:
        /// current 50 of total 200 gives 0.25 and "25%"; current greater than total clamps to 1.
        /// </summary>
        private void OnValidationProgress(int current, int total, string currentFile)
        {
            if (total > 0)
            {
                float progress = Math.Clamp((float)current / total, 0f, 1f);
                _view.SetProgressBarValue(progress);
                _view.SetProgressText($"{progress * 100f:0}%");
            }

            // The "Verifying: " prefix makes LooksLikeVerifyingLog match this text if it is later
            // used for operation detection.
            if (!string.IsNullOrWhiteSpace(currentFile))
            {
                _currentLogText = "Verifying: " + currentFile;
            }

            RefreshProgressTexts();
            _view.RefreshPlayButtonFromCurrentState();
        }

        /// <summary>
        /// corruptedCount is not used. An invalid result only switches the title to Repairing and
        /// returns, leaving the progress screen up for the repair that follows; update-completed
        /// stays unchanged.
        /// </summary>
        private void OnValidationCompleted(bool isValid, int corruptedCount)
        {
            _state.SetValidatingValue(false);

            if (!isValid)
            {
                _progressOperationOverride = UiMainProgressOperation.Repairing;
                RefreshProgressTexts();
                return;
            }

            ResetProgressOperationOverride();
            _state.SetUpdateCompletedValue(true);
            _view.SetUpdateCompletedValue(true);
            _state.SetPendingPatchActionAfterCancel(UiMainPendingPatchAction.None);
            _view.RefreshPlayButtonFromCurrentState();
            _view.SetProgressCompleteState(true);
            _view.SetProgressBarValue(1f);
            RefreshBuildVersionText();
            RefreshBuildSizeUi();
            RefreshProgressBarVisibility();
            OnValidationCompletedOrchestrate(true);
        }

        /// <summary>
        /// Resets the bar to 0 and returns to the main screen without the status popup, unlike an
        /// update cancel, which shows the popup.
        /// </summary>
        private void OnValidationCanceled()
        {
            ResetProgressOperationOverride();
            _state.SetValidatingValue(false);
            _state.SetCancelRequestedValue(false);
            _state.SetUpdateCompletedValue(false);
            _view.SetUpdateCompletedValue(false);

            _view.RefreshPlayButtonFromCurrentState();
            _view.SetProgressCompleteState(false);
            _view.SetProgressBarValue(0f);
            RefreshBuildVersionText();
            RefreshBuildSizeUi();
            RefreshProgressBarVisibility();
            OnValidationCanceledOrchestrate();
        }

        private void OnValidationCancelRequested()
        {
            EnterCancelRequestedUiState();
        }

        /// <summary>
        /// Has the same steps as OnUpdateFailed, and also clears the validating flag.
        /// </summary>
        private void OnValidationFailed(Exception exception)
        {
            ResetProgressOperationOverride();
            _state.SetValidatingValue(false);
            _state.SetCancelRequestedValue(false);
            _state.SetUpdateCompletedValue(false);
            _view.SetUpdateCompletedValue(false);
            _view.SetProgressCompleteState(false);

            _view.RefreshPlayButtonFromCurrentState();
            _view.SetProgressBarValue(0f);
            RefreshBuildVersionText();
            RefreshBuildSizeUi();
            RefreshProgressBarVisibility();
            OnValidationFailedOrchestrate(ResolveUserFacingErrorText(exception));
        }

        /// <summary>
        /// The two path arguments are ignored; the handler reads the install state again through
        /// _state.
        /// </summary>
        private void OnInstallPathsChanged(string _, string __)
        {
            // When the new location has no game files, all progress text and the pending action
            // are cleared, so the old location's run is not shown against the new one.
            if (!_state.HasInstalledGameFiles())
            {
                ResetProgressOperationOverride();
                ResetProgressDisplayState();
                _state.SetPendingPatchActionAfterCancel(UiMainPendingPatchAction.None);
                _state.SetUpdateCompletedValue(false);
                _view.SetUpdateCompletedValue(false);
                _view.SetProgressCompleteState(false);
                RefreshProgressTexts();
            }

            _view.RefreshPlayButtonFromCurrentState();
            RefreshBuildVersionText();
            RefreshBuildSizeUi();
            RefreshProgressBarVisibility();
        }

        /// <summary>
        /// Blank input becomes the placeholder, which ComposeUpdateInfoText treats as no telemetry.
        /// </summary>
        private void OnSizeProgressTextChanged(string sizeProgressText)
        {
            _currentSizeProgressText = string.IsNullOrWhiteSpace(sizeProgressText) ? "0B/0B" : sizeProgressText;
            RefreshProgressTexts();
        }

        private void OnDownloadSpeedTextChanged(string speedText)
        {
            _currentDownloadSpeedText = string.IsNullOrWhiteSpace(speedText) ? "0B/s" : speedText;
            RefreshProgressTexts();
        }

        /// <summary>
        /// A null log becomes empty. The log can set the override only to Repairing or Verifying;
        /// any other text keeps the current override.
        /// </summary>
        private void OnLogTextChanged(string logText)
        {
            _currentLogText = logText ?? string.Empty;
            UpdateProgressOperationOverrideFromLog(_currentLogText);
            RefreshProgressTexts();
        }

        private void OnLoginStateChanged(PlayerData _)
        {
            _view.RefreshPlayerNameText();
            _view.RefreshPlayButtonFromCurrentState();
        }

        private void OnLogoutSuccess()
        {
            _view.RefreshPlayerNameText();
            _view.RefreshPlayButtonFromCurrentState();
        }

        /// <summary>
        /// Computes the operation once and uses it for both the title and the status line, so the
        /// two always agree.
        /// </summary>
        private void RefreshProgressTexts()
        {
            UiMainProgressOperation operation = ResolveProgressOperation();
            _view.SetProgressOperationText(ResolveProgressOperationTitle(operation));
            _view.SetUpdateInfoText(ComposeUpdateInfoText(operation, _currentLogText, _currentSizeProgressText, _currentDownloadSpeedText));
        }

        private void RefreshBuildVersionText()
        {
            _view.SetBuildVersionText(ResolveBuildVersionText());
        }

        /// <summary>
        /// A non-blank facade version string always wins; otherwise a fixed label reports
        /// update-available or installed, and installed is also used when the facade is null.
        /// </summary>
        private string ResolveBuildVersionText()
        {
            string buildVersionText = _launcherFacade?.CurrentBuildVersionText;

            if (!string.IsNullOrWhiteSpace(buildVersionText))
                return buildVersionText;

            if (_launcherFacade != null && _launcherFacade.IsUpdateAvailable)
                return "Version Number: update available";

            return "Version Number: installed";
        }

        /// <summary>
        /// While updating, shows the bytes still to download, clamped at zero. Example: total 500
        /// and downloaded 620 give 0 rather than -120.
        /// </summary>
        private void RefreshBuildSizeUi()
        {
            if (_launcherFacade != null && _launcherFacade.IsUpdating)
            {
                _view.SetBuildSizeVisible(true);

                long totalBytes = Math.Max(0L, _launcherFacade.CurrentUpdateTotalBytes);
                long downloadedBytes = Math.Max(0L, _launcherFacade.CurrentUpdateDownloadedBytes);
                long remainingBytes = Math.Max(0L, totalBytes - downloadedBytes);

                _view.SetBuildSizeText(FormatUtility.FormatSizeDecimalCompact(remainingBytes));
                return;
            }

            // When not updating, a size shows only if an update is available or no game is
            // present, and only if the size text is not zero or empty.
            bool hasInstalledGameForSizeDisplay = _state.HasInstalledGameFiles() || _state.IsUpdateCompleted();
            bool hasBuildUpdateAvailable = _launcherFacade != null && _launcherFacade.IsUpdateAvailable;
            string buildSizeText = _launcherFacade?.CurrentBuildSizeText;
            bool hasSpecificBuildSize = !IsZeroOrEmptyBuildSize(buildSizeText);
            bool shouldShowBuildSize = hasBuildUpdateAvailable || !hasInstalledGameForSizeDisplay;
            shouldShowBuildSize = shouldShowBuildSize && hasSpecificBuildSize;

            _view.SetBuildSizeVisible(shouldShowBuildSize);

            if (!shouldShowBuildSize)
                return;

            _view.SetBuildSizeText(buildSizeText ?? "0B");
        }

        /// <summary>
        /// Reads the leading number of a size string. Example: "0.00 MB" gives "0.00", which equals
        /// 0, so true; "1,5 GB" becomes "1.5", so false. Text that has no leading digits, or whose
        /// number fails to parse, counts as non-zero.
        /// </summary>
        private static bool IsZeroOrEmptyBuildSize(string buildSizeText)
        {
            if (string.IsNullOrWhiteSpace(buildSizeText))
                return true;

            string normalized = buildSizeText.Trim();
            if (string.Equals(normalized, "0B", StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, "0 B", StringComparison.OrdinalIgnoreCase))
                return true;

            int numberLength = 0;
            while (numberLength < normalized.Length)
            {
                char symbol = normalized[numberLength];
                if (!char.IsDigit(symbol) && symbol != '.' && symbol != ',')
                    break;

                numberLength++;
            }

            if (numberLength == 0)
                return false;

            // Converts a decimal comma to a dot so that the invariant-culture parse below can read
            // sizes like "1,5".
            string numeric = normalized.Substring(0, numberLength).Replace(',', '.');
            return double.TryParse(
                       numeric,
                       NumberStyles.Float | NumberStyles.AllowThousands,
                       CultureInfo.InvariantCulture,
                       out double size)
                   && size <= 0d;
        }

        /// <summary>
        /// The bar shows while the facade reports updating or while the runtime state is
        /// validating; validation alone is enough.
        /// </summary>
        private void RefreshProgressBarVisibility()
        {
            bool shouldShowProgress = _launcherFacade != null && _launcherFacade.IsUpdating;
            bool isValidating = _state.IsValidating();
            _view.SetProgressBarVisible(shouldShowProgress || isValidating);
        }

        /// <summary>
        /// Checks cases in priority order: stopping, busy canceling, game running, not installed,
        /// pending action after cancel, up to date, update available, then Play. The second
        /// constructor argument is false only for the three busy states and the pending-action
        /// case.
        /// </summary>
        public UiPageMainStateResolution ResolvePlayButtonState(UiPageMainStateContext context)
        {
            if (context.IsStoppingGame)
                return new UiPageMainStateResolution(
                    UiMainPlayButtonState.StoppingGame,
                    false,
                    context.IsUpdateCompleted);

            if (context.IsBusyCanceling)
                return new UiPageMainStateResolution(
                    UiMainPlayButtonState.BusyCanceling,
                    false,
                    context.IsUpdateCompleted);

            if (context.IsGameRunning)
                return new UiPageMainStateResolution(
                    UiMainPlayButtonState.StopGame,
                    false,
                    context.IsUpdateCompleted);

            if (!context.HasInstalledGame)
                return new UiPageMainStateResolution(
                    UiMainPlayButtonState.Install,
                    true,
                    false);

            // After a cancel or an interrupted run, the button offers the pending Install or
            // Update until an update is recorded as completed, even when the facade reports no
            // update.
            if (context.PendingPatchActionAfterCancel != UiMainPendingPatchAction.None
                && !context.IsUpdateCompleted)
            {
                UiMainPlayButtonState pendingState = context.PendingPatchActionAfterCancel == UiMainPendingPatchAction.Update
                    ? UiMainPlayButtonState.Update
                    : UiMainPlayButtonState.Install;

                return new UiPageMainStateResolution(
                    pendingState,
                    false,
                    context.IsUpdateCompleted);
            }

            // A started verification rules out up-to-date even when the update check succeeded.
            bool hasUpToDateInstallation = !context.IsVerificationStarted
                && !context.IsUpdateAvailable
                && (context.IsUpdateCompleted
                    || (context.HasInstalledGame && context.UpdateCheckSucceeded));

            if (hasUpToDateInstallation)
                return new UiPageMainStateResolution(
                    UiMainPlayButtonState.Play,
                    true,
                    true);

            // hasUpToDateInstallation is always false here, because the branch above returns when
            // it is true.
            if (context.IsUpdateAvailable)
                return new UiPageMainStateResolution(
                    UiMainPlayButtonState.Update,
                    true,
                    hasUpToDateInstallation);

            return new UiPageMainStateResolution(
                UiMainPlayButtonState.Play,
                true,
                hasUpToDateInstallation);
        }

        /// <summary>
        /// Shows size and speed only for install, update and repair, and only when at least one
        /// differs from its placeholder. Example: "Downloading Patch... - 10MB/50MB - 2MB/s".
        /// Verifying has an empty status line.
        /// </summary>
        private string ComposeUpdateInfoText(
            UiMainProgressOperation operation,
            string logText,
            string sizeProgressText,
            string speedText)
        {
            string normalizedSizeProgress = string.IsNullOrWhiteSpace(sizeProgressText) ? "0B/0B" : sizeProgressText;
            string normalizedSpeed = string.IsNullOrWhiteSpace(speedText) ? "0B/s" : speedText;
            string primaryStatus = ResolveProgressStatusText(operation, logText);
            bool hasDownloadTelemetry = normalizedSizeProgress != "0B/0B" || normalizedSpeed != "0B/s";

            if (operation == UiMainProgressOperation.Installing
                || operation == UiMainProgressOperation.Updating
                || operation == UiMainProgressOperation.Repairing)
            {
                if (hasDownloadTelemetry)
                    return primaryStatus + " - " + normalizedSizeProgress + " - " + normalizedSpeed;

                return primaryStatus;
            }

            return primaryStatus;
        }

        /// <summary>
        /// Checks in priority order: validating, an "Updating" log (Applying), the override, the
        /// pending action, then the log keywords for repair, verify and install, and finally
        /// whether files exist while the facade is updating. Updating is the fallback.
        /// </summary>
        private UiMainProgressOperation ResolveProgressOperation()
        {
            if (_state.IsValidating())
                return UiMainProgressOperation.Verifying;

            string normalizedLog = NormalizeLog(_currentLogText);
            if (LooksLikeApplyingPatch(normalizedLog))
                return UiMainProgressOperation.Applying;

            // Log text that starts with "Updating" is checked before the override, so it turns the
            // title to UPDATING and the status to "Applying Patch..." even during an install.
            if (_progressOperationOverride != UiMainProgressOperation.None)
                return _progressOperationOverride;

            UiMainPendingPatchAction pendingPatchAction = _state.GetPendingPatchActionAfterCancel();
            if (pendingPatchAction == UiMainPendingPatchAction.Install)
                return UiMainProgressOperation.Installing;

            if (pendingPatchAction == UiMainPendingPatchAction.Update)
                return UiMainProgressOperation.Updating;

            if (LooksLikeRepairingLog(normalizedLog))
                return UiMainProgressOperation.Repairing;

            if (LooksLikeVerifyingLog(normalizedLog))
                return UiMainProgressOperation.Verifying;

            if (LooksLikeInstallingLog(normalizedLog))
                return UiMainProgressOperation.Installing;

            if (_launcherFacade != null && _launcherFacade.IsUpdating)
            {
                if (!_state.HasInstalledGameFiles())
                    return UiMainProgressOperation.Installing;

                return UiMainProgressOperation.Updating;
            }

            return UiMainProgressOperation.Updating;
        }

        /// <summary>
        /// Applying and Updating share the UPDATING title; only the status line tells them apart.
        /// </summary>
        private static string ResolveProgressOperationTitle(UiMainProgressOperation operation)
        {
            switch (operation)
            {
                case UiMainProgressOperation.Installing:
                    return "INSTALLING";
                case UiMainProgressOperation.Verifying:
                    return "VERIFYING";
                case UiMainProgressOperation.Repairing:
                    return "REPAIRING";
                case UiMainProgressOperation.Applying:
                case UiMainProgressOperation.Updating:
                default:
                    return "UPDATING";
            }
        }

        /// <summary>
        /// The Repairing case shows the trimmed log line itself when that line mentions repairing
        /// or re-downloading; otherwise it shows a fixed phrase.
        /// </summary>
        private static string ResolveProgressStatusText(UiMainProgressOperation operation, string logText)
        {
            string normalized = NormalizeLog(logText);
            switch (operation)
            {
                case UiMainProgressOperation.Installing:
                    return "Installing...";
                case UiMainProgressOperation.Verifying:
                    return string.Empty;
                case UiMainProgressOperation.Repairing:
                    if (LooksLikeRepairingLog(normalized))
                        return normalized;

                    return "Repairing...";
                case UiMainProgressOperation.Applying:
                    return "Applying Patch...";
                case UiMainProgressOperation.Updating:
                default:
                    return "Downloading Patch...";
            }
        }

        private void UpdateProgressOperationOverrideFromLog(string logText)
        {
            string normalized = NormalizeLog(logText);

            if (LooksLikeRepairingLog(normalized))
            {
                _progressOperationOverride = UiMainProgressOperation.Repairing;
                return;
            }

            if (LooksLikeVerifyingLog(normalized))
            {
                _progressOperationOverride = UiMainProgressOperation.Verifying;
            }
        }

        /// <summary>
        /// A blank cache and the override reflect the chosen action at once, before any facade
        /// event arrives for the new run.
        /// </summary>
        private void PrepareProgressUiForNewPatchAction(UiMainPendingPatchAction pendingPatchAction)
        {
            ResetProgressOperationOverride();
            ResetProgressDisplayState();

            if (pendingPatchAction == UiMainPendingPatchAction.Install)
            {
                _progressOperationOverride = UiMainProgressOperation.Installing;
            }
            else if (pendingPatchAction == UiMainPendingPatchAction.Update)
            {
                _progressOperationOverride = UiMainProgressOperation.Updating;
            }

            RefreshProgressTexts();
        }

        private void ResetProgressOperationOverride()
        {
            _progressOperationOverride = UiMainProgressOperation.None;
        }

        private void ResetProgressDisplayState()
        {
            _currentLogText = string.Empty;
            _currentSizeProgressText = "0B/0B";
            _currentDownloadSpeedText = "0B/s";
        }

        /// <summary>
        /// Maps null and whitespace to empty, so the prefix checks below never see null.
        /// </summary>
        private static string NormalizeLog(string logText)
        {
            if (string.IsNullOrWhiteSpace(logText))
                return string.Empty;

            return logText.Trim();
        }

        private static bool LooksLikeInstallingLog(string logText)
        {
            return logText.StartsWith("Installing", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A log starting with "Updating" is read as the patch being applied, not as a download.
        /// </summary>
        private static bool LooksLikeApplyingPatch(string logText)
        {
            return logText.StartsWith("Updating", StringComparison.OrdinalIgnoreCase);
        }

        private static bool LooksLikeVerifyingLog(string logText)
        {
            return logText.StartsWith("Verifying", StringComparison.OrdinalIgnoreCase)
                   || logText.StartsWith("Checking files", StringComparison.OrdinalIgnoreCase)
                   || logText.StartsWith("All files verified", StringComparison.OrdinalIgnoreCase)
                   || logText.StartsWith("All files OK", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Matches anywhere in the line, not only at the start, so "Starting repair" counts as a
        /// repair log line.
        /// </summary>
        private static bool LooksLikeRepairingLog(string logText)
        {
            return logText.IndexOf("repair", StringComparison.OrdinalIgnoreCase) >= 0
                   || logText.IndexOf("re-download", StringComparison.OrdinalIgnoreCase) >= 0
                   || logText.IndexOf("re-downloading", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Tests the exception chain by type and the full ToString text for network wording first,
        /// then file-lock wording; other errors fall through to sanitizing the message. A null
        /// exception gives empty text.
        /// </summary>
        private static string ResolveUserFacingErrorText(Exception exception)
        {
            if (exception == null)
                return string.Empty;

            // ToString includes inner exceptions and stack frames, so the keyword checks can see
            // type names and messages beyond the top-level message.
            string rawText = exception.ToString();
            if (IsInternetConnectivityFailure(exception) || LooksLikeInternetConnectivityFailure(rawText))
                return InternetProblemErrorText;

            if (LooksLikeFileInterferenceFailure(rawText))
                return FileInterferenceErrorText;

            return SanitizeUserFacingErrorText(exception.Message, rawText);
        }

        /// <summary>
        /// Tests file-lock wording before network wording, the reverse of the exception overload,
        /// so text that matches both maps to the file message.
        /// </summary>
        private static string ResolveUserFacingErrorText(string errorText)
        {
            if (string.IsNullOrWhiteSpace(errorText))
                return string.Empty;

            if (LooksLikeFileInterferenceFailure(errorText))
                return FileInterferenceErrorText;

            if (!LooksLikeInternetConnectivityFailure(errorText))
                return SanitizeUserFacingErrorText(errorText, errorText);

            return InternetProblemErrorText;
        }

        /// <summary>
        /// Walks the whole InnerException chain, so a socket error or timeout wrapped at any depth
        /// counts as a connectivity failure.
        /// </summary>
        private static bool IsInternetConnectivityFailure(Exception exception)
        {
            for (Exception current = exception; current != null; current = current.InnerException)
            {
                if (current is System.Net.Sockets.SocketException || current is TimeoutException)
                    return true;

                // Only these WebException statuses count as connectivity failures; other statuses
                // fall through to the text checks.
                if (current is System.Net.WebException webException)
                {
                    System.Net.WebExceptionStatus status = webException.Status;
                    if (status == System.Net.WebExceptionStatus.ConnectFailure
                        || status == System.Net.WebExceptionStatus.ConnectionClosed
                        || status == System.Net.WebExceptionStatus.NameResolutionFailure
                        || status == System.Net.WebExceptionStatus.ProxyNameResolutionFailure
                        || status == System.Net.WebExceptionStatus.ReceiveFailure
                        || status == System.Net.WebExceptionStatus.SendFailure
                        || status == System.Net.WebExceptionStatus.Timeout)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Broad substring match: any text containing "socket" or "timeout" counts, including type
        /// names in a ToString dump.
        /// </summary>
        private static bool LooksLikeInternetConnectivityFailure(string errorText)
        {
            if (string.IsNullOrWhiteSpace(errorText))
                return false;

            return errorText.IndexOf("network is not available", StringComparison.OrdinalIgnoreCase) >= 0
                   || errorText.IndexOf("connectivity is low", StringComparison.OrdinalIgnoreCase) >= 0
                   || errorText.IndexOf("socketexception", StringComparison.OrdinalIgnoreCase) >= 0
                   || errorText.IndexOf("socket", StringComparison.OrdinalIgnoreCase) >= 0
                   || errorText.IndexOf("timed out", StringComparison.OrdinalIgnoreCase) >= 0
                   || errorText.IndexOf("timeout", StringComparison.OrdinalIgnoreCase) >= 0
                   || errorText.IndexOf("transport connection", StringComparison.OrdinalIgnoreCase) >= 0
                   || errorText.IndexOf("unable to connect", StringComparison.OrdinalIgnoreCase) >= 0
                   || errorText.IndexOf("connection attempt failed", StringComparison.OrdinalIgnoreCase) >= 0
                   || errorText.IndexOf("could not resolve", StringComparison.OrdinalIgnoreCase) >= 0
                   || errorText.IndexOf("name resolution", StringComparison.OrdinalIgnoreCase) >= 0
                   || errorText.IndexOf("no such host is known", StringComparison.OrdinalIgnoreCase) >= 0
                   || errorText.IndexOf("forcibly closed", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static bool LooksLikeFileInterferenceFailure(string errorText)
        {
            if (string.IsNullOrWhiteSpace(errorText))
                return false;

            return errorText.IndexOf("unexpected size", StringComparison.OrdinalIgnoreCase) >= 0
                   || errorText.IndexOf("access to the path", StringComparison.OrdinalIgnoreCase) >= 0
                   || errorText.IndexOf("access is denied", StringComparison.OrdinalIgnoreCase) >= 0
                   || errorText.IndexOf("unauthorizedaccessexception", StringComparison.OrdinalIgnoreCase) >= 0
                   || errorText.IndexOf("used by another process", StringComparison.OrdinalIgnoreCase) >= 0
                   || errorText.IndexOf("sharing violation", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Takes the first real line, strips an aggregate wrapper, then an exception type prefix,
        /// then collapses whitespace. Null-reference or aggregate wording, or an empty result,
        /// becomes the generic message.
        /// </summary>
        private static string SanitizeUserFacingErrorText(string preferredText, string rawText)
        {
            string text = ExtractPrimaryErrorLine(string.IsNullOrWhiteSpace(preferredText) ? rawText : preferredText);
            text = StripAggregateWrapper(text);
            text = StripExceptionTypePrefix(text);
            text = CollapseWhitespace(text);

            if (LooksLikeGenericInternalFailure(text))
                return GenericOperationErrorText;

            if (string.IsNullOrWhiteSpace(text))
                return GenericOperationErrorText;

            if (text.Length <= MaxUserFacingErrorLength)
                return text;

            // Example: a 200-character message becomes its first 157 characters, trimmed, plus
            // "...", so the result never exceeds 160.
            return text.Substring(0, MaxUserFacingErrorLength - 3).TrimEnd() + "...";
        }

        /// <summary>
        /// Returns the first non-blank line that is not a stack frame ("at ...") or a bracketed
        /// offset line starting with "[0x"; if no such line exists, the result is empty.
        /// </summary>
        private static string ExtractPrimaryErrorLine(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return string.Empty;

            string[] lines = text.Replace("\r\n", "\n").Split('\n');
            foreach (string line in lines)
            {
                string trimmed = line.Trim();
                if (string.IsNullOrWhiteSpace(trimmed))
                    continue;

                if (trimmed.StartsWith("at ", StringComparison.OrdinalIgnoreCase)
                    || trimmed.StartsWith("[0x", StringComparison.OrdinalIgnoreCase))
                    continue;

                return trimmed;
            }

            return string.Empty;
        }

        /// <summary>
        /// Example: "One or more errors occurred. (Disk full)" becomes "Disk full". The text must
        /// both start with the prefix and end with ")".
        /// </summary>
        private static string StripAggregateWrapper(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return string.Empty;

            const string wrapperPrefix = "One or more errors occurred. (";
            if (text.StartsWith(wrapperPrefix, StringComparison.OrdinalIgnoreCase) && text.EndsWith(")"))
            {
                return text.Substring(wrapperPrefix.Length, text.Length - wrapperPrefix.Length - 1).Trim();
            }

            return text;
        }

        /// <summary>
        /// Example: "System.IO.IOException: Disk full" becomes "Disk full". "Error: x" stays as it
        /// is, because the text before the colon does not end in "Exception".
        /// </summary>
        private static string StripExceptionTypePrefix(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return string.Empty;

            int separatorIndex = text.IndexOf(':');
            if (separatorIndex <= 0)
                return text;

            string possibleType = text.Substring(0, separatorIndex).Trim();
            if (!possibleType.EndsWith("Exception", StringComparison.OrdinalIgnoreCase))
                return text;

            return text.Substring(separatorIndex + 1).Trim();
        }

        private static string CollapseWhitespace(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return string.Empty;

            // A null separator array splits on every whitespace character, so tabs and newlines
            // also collapse into single spaces.
            string[] parts = text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            return string.Join(" ", parts);
        }

        /// <summary>
        /// Matching null-reference wording or leftover aggregate wording maps to the generic
        /// message instead of showing internal text to the user.
        /// </summary>
        private static bool LooksLikeGenericInternalFailure(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return true;

            return text.IndexOf("object reference not set", StringComparison.OrdinalIgnoreCase) >= 0
                   || text.IndexOf("null reference", StringComparison.OrdinalIgnoreCase) >= 0
                   || text.IndexOf("nullreferenceexception", StringComparison.OrdinalIgnoreCase) >= 0
                   || text.IndexOf("one or more errors occurred", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private void ClearUpdateErrorText()
        {
            _view.SetUpdateErrorText(string.Empty);
        }

        /// <summary>
        /// Each Orchestrate method pairs the error text with a screen transition. Success and
        /// cancel clear the error, failures set it, and every path except validation cancel shows
        /// the status popup on return to the main screen.
        /// </summary>
        public void OnUpdateCompletedOrchestrate()
        {
            ClearUpdateErrorText();
            _view.TransitionToMainAndShowStatusPopup();
            _view.SetUpdateCompleteVisible(true);
        }

        public void OnUpdateFailedOrchestrate(string errorText)
        {
            _view.SetUpdateErrorText(errorText);
            _view.TransitionToMainAndShowStatusPopup();
        }

        public void OnValidationStartedOrchestrate()
        {
            ClearUpdateErrorText();
            _view.TransitionToProgressAndHideStatusPopup();
        }

        /// <summary>
        /// OnValidationCompleted calls this only with true, after returning early on an invalid
        /// result.
        /// </summary>
        public void OnValidationCompletedOrchestrate(bool isValid)
        {
            if (!isValid)
                return;

            ClearUpdateErrorText();
            _view.TransitionToMainAndShowStatusPopup();
        }

        public void OnValidationCanceledOrchestrate()
        {
            _view.TransitionToMainWithoutStatusPopup();
        }

        public void OnValidationFailedOrchestrate(string errorText)
        {
            _view.SetUpdateErrorText(errorText);
            _view.TransitionToMainAndShowStatusPopup();
        }

        public void OnPlayStartedOrchestrate()
        {
            ClearUpdateErrorText();
            _view.TransitionToProgressAndHideStatusPopup();
        }

        public void OnCancelClickedOrchestrate()
        {
            ClearUpdateErrorText();
            _view.TransitionToMainAndShowStatusPopup();
        }

        /// <summary>
        /// Applying is chosen only from log text; no handler sets it as the override. None means no
        /// override is active.
        /// </summary>
        private enum UiMainProgressOperation
        {
            None,
            Installing,
            Updating,
            Verifying,
            Repairing,
            Applying
        }
    }
}
