/*
 * Drives the launcher's main page. On enable it finds any unassigned launcher and login manager,
 * wraps them in facades, and hands itself to a presenter twice: once as the view and once as the
 * holder of runtime state. Button clicks become presenter intents, and the presenter reads and
 * writes the page's flags through the getter and setter methods at the end of the class. The play
 * button's label and interactivity are recomputed from a snapshot of those flags plus launcher
 * data on each refresh, stop or game-process event. Stopping the game is tracked by a flag and a
 * per-stop cancellation source, which cancel, disable, destroy and process-exit paths can clear.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Cysharp.Threading.Tasks;
using Launcher.Auth;
using Launcher.UI.Architecture;
using Launcher.UI.Pages.Presenters;
using MHLab.Patch.Launcher.Scripts;
using MHLab.Patch.Launcher.Scripts.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Launcher.UI
{
    public class UiPageMain : UiPage, IUiPageMainView, IUiPageMainRuntimeState
    {
        /// <summary>
        /// View ids opened as popups, in order, on every enable. The transition methods treat index
        /// 1 as the status popup, and they skip it when the array has fewer than two entries.
        /// </summary>
        [SerializeField] private string[] _popupsToShowViewId;
        [SerializeField] private UiRouter _router;
        [SerializeField] private MHLab.Patch.Launcher.Scripts.Launcher _launcher;
        [SerializeField] private LoginManager _loginManager;
        [SerializeField] private UIInstallGamePopup _installGamePopup;
        /// <summary>
        /// This is the preferred way to show the install prompt. When it is blank or there is no
        /// router, the popup component is opened directly instead.
        /// </summary>
        [SerializeField] private string _installGamePopupViewId = "InstallGame";
        [SerializeField] private Button _playButton;
        [SerializeField] private Button _cancelButton;

        /// <summary>
        /// SetPlayButtonState writes the same string to all three label texts below, and skips any
        /// that is unassigned.
        /// </summary>
        [Header("Play Button Label")]
        [SerializeField] private TMP_Text _playButtonLabelTmp;
        [SerializeField] private TMP_Text _playButtonLabelSelectTmp;
        [SerializeField] private TMP_Text _playButtonLabelPressTmp;
        /// <summary>
        /// Label texts chosen by ApplyPlayButtonState for each resolved state. The Play text also
        /// covers any state that is not matched explicitly.
        /// </summary>
        [SerializeField] private string _playLabelText = "Play";
        [SerializeField] private string _stopGameLabelText = "Exit Game";
        [SerializeField] private string _stoppingGameLabelText = "Stopping...";
        [SerializeField] private string _installLabelText = "Install";
        [SerializeField] private string _updateLabelText = "Update";
        [SerializeField] private string _cancelingLabelText = "Canceling...";
        /// <summary>
        /// When set, this object is shown or hidden for the player name. Otherwise the name text's
        /// parent is used, or the text itself if it has no parent.
        /// </summary>
        [SerializeField] private GameObject _playerNameContainer;
        [SerializeField] private TMP_Text _playerNameText;
        [SerializeField] private TMP_Text _buildSizeText;
        [SerializeField] private TMP_Text _buildVersionText;
        [SerializeField] private TMP_Text _updateInfoText;
        [SerializeField] private TMP_Text _progressOperationText;
        [SerializeField] private TMP_Text _progressText;
        /// <summary>
        /// If left unassigned, OnEnable borrows the progress bar from the launcher's data.
        /// </summary>
        [SerializeField] private ProgressBar _progressBar;

        /// <summary>
        /// SetProgressCompleteState keeps the two progress groups below mutually exclusive.
        /// </summary>
        [Header("Update Complete UI")]
        [SerializeField] private GameObject _txtUpdateComplete;
        [SerializeField] private TMP_Text _txtUpdateError;
        [SerializeField] private GameObject _progressComplete;
        [SerializeField] private GameObject _progressUpdate;
        /// <summary>
        /// The main and progress panel animators, driven by the Open and Close triggers in the
        /// transition methods.
        /// </summary>
        [SerializeField] private Animator _animatorMain;
        [SerializeField] private Animator _animatorProgress;

        /// <summary>
        /// The presenter reads and writes these flags through the runtime-state methods, and each
        /// play-button resolution feeds them into its snapshot.
        /// </summary>
        private bool _updateCompleted;
        private bool _cancelRequested;
        private bool _isStoppingGame;
        private bool _isValidating;
        private UiMainPendingPatchAction _pendingPatchActionAfterCancel;
        /// <summary>
        /// Belongs to the stop in progress. Each new stop replaces it, and whichever path ends that
        /// stop first disposes it and sets it to null.
        /// </summary>
        private CancellationTokenSource _stopGameCts;
        private ILauncherUiFacade _launcherFacade;
        private IAuthFacade _authFacade;
        private UiPageMainPresenter _presenter;

        /// <summary>
        /// This is async void because it awaits the startup popups. Everything before the first
        /// await runs inside Unity's enable call. The label refresh, player name and hiding of the
        /// update-complete text run only after all popups have opened.
        /// </summary>
        private async void OnEnable()
        {
            if (_launcher == null)
            {
                _launcher = FindObjectOfType<MHLab.Patch.Launcher.Scripts.Launcher>();
            }

            if (_loginManager == null)
            {
                _loginManager = FindObjectOfType<LoginManager>();
            }

            // Without a launcher no process-state subscription is made, but the presenter is still
            // created with whatever facade is currently stored.
            if (_launcher != null)
            {
                _launcherFacade = new LauncherBaseUiFacade(_launcher);

                if (_progressBar == null && _launcher.Data != null)
                {
                    _progressBar = _launcher.Data.ProgressBar;
                }

                // OnDisable removes this subscription. The refresh asks the launcher to re-check
                // whether the game is already running.
                _launcher.OnGameProcessStateChanged += OnGameProcessStateChanged;
                _launcher.RefreshGameRunningState();
            }

            _authFacade = new LoginManagerAuthFacade(_loginManager);
            _presenter = new UiPageMainPresenter(this, this, _launcherFacade, _authFacade);
            _presenter.Bind();
            _presenter.HandleIntent(UiPageMainIntent.RefreshUi);

            // OnDisable removes these listeners, so repeated enable and disable cycles keep one
            // registration each.
            _playButton.onClick.AddListener(OnPlayButtonClicked);
            _cancelButton.onClick.AddListener(OnCancelButtonClicked);

            // Falls back to searching the router's children for the popup component, inactive ones
            // included.
            if (_installGamePopup == null && _router != null)
            {
                _installGamePopup = _router.GetComponentInChildren<UIInstallGamePopup>(true);
            }

            if (_installGamePopup != null)
            {
                _installGamePopup.OnInstallConfirmed += OnInstallPopupInstallConfirmed;
            }

            // Each popup is awaited before the next one opens.
            foreach (var viewId in _popupsToShowViewId)
            {
                await _router.OpenPopupAsync(viewId);
            }

            SetPlayLabelFromUpdateAvailability();
            RefreshPlayerNameText();

            if (_txtUpdateComplete != null)
            {
                _txtUpdateComplete.SetActive(false);
            }
        }


        private void OnPlayButtonClicked()
        {
            // On macOS players and the macOS editor, the install prompt is bypassed and the click
            // goes straight to the presenter.
            if (Application.platform is RuntimePlatform.OSXPlayer or RuntimePlatform.OSXEditor)
            {
                _presenter?.HandleIntent(UiPageMainIntent.PlayClicked);
                return;
            }

            if (TryOpenInstallPopupIfRequired())
            {
                return;
            }

            _presenter?.HandleIntent(UiPageMainIntent.PlayClicked);
        }

        /// <summary>
        /// Returns true only when a popup was actually opened, which consumes the click. The router
        /// path is tried first, then the popup component. With neither available, the click falls
        /// through to the presenter.
        /// </summary>
        private bool TryOpenInstallPopupIfRequired()
        {
            if (!ShouldPromptInstallPopup())
            {
                return false;
            }

            if (_router != null && !string.IsNullOrWhiteSpace(_installGamePopupViewId))
            {
                _router.OpenPopupAsync(_installGamePopupViewId).Forget();
                return true;
            }

            if (_installGamePopup != null)
            {
                _installGamePopup.OpenAsync().Forget();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Prompts only for a first install: the resolved state must be Install, no game files may
        /// be present, and no custom install path may be set. For example, with no files but a
        /// custom path configured, the click goes to the presenter instead. Resolving the state
        /// here can also refresh the completion flag and panels as a side effect.
        /// </summary>
        private bool ShouldPromptInstallPopup()
        {
            if (_launcher == null)
            {
                return false;
            }

            if (ResolvePlayButtonState() != UiMainPlayButtonState.Install)
            {
                return false;
            }

            if (_launcher.HasInstalledGameFiles())
            {
                return false;
            }

            return !_launcher.HasCustomGameInstallPathConfigured();
        }

        /// <summary>
        /// Confirming the popup is handled exactly like a play click.
        /// </summary>
        private void OnInstallPopupInstallConfirmed()
        {
            _presenter?.HandleIntent(UiPageMainIntent.PlayClicked);
        }

        private void OnCancelButtonClicked()
        {
            _presenter?.HandleIntent(UiPageMainIntent.CancelClicked);
        }

        /// <summary>
        /// Ignored while a stop is already running. The finally block cleans up only if the flag is
        /// still set and the source is still this stop's, because CancelGameStopping or a
        /// process-exit event may already have cleared it, and a later stop may have begun.
        /// </summary>
        public async UniTask BeginStopGameAsync()
        {
            if (_launcher == null || _isStoppingGame)
            {
                return;
            }

            _isStoppingGame = true;
            DisposeStopGameCts();
            // The local copy lets the finally block tell whether this stop still owns the field.
            _stopGameCts = new CancellationTokenSource();
            CancellationTokenSource stopGameCts = _stopGameCts;
            // The button is disabled while the stop runs, so it cannot start a second stop.
            SetPlayButtonState(false, _stoppingGameLabelText);

            try
            {
                await _launcher.TryStopGameAsync(_stopGameCts.Token);
            }
            finally
            {
                // When the flag was already cleared, or a later stop owns it, the running-state
                // refresh and label update are skipped here.
                if (_isStoppingGame && _stopGameCts == stopGameCts)
                {
                    _isStoppingGame = false;
                    DisposeStopGameCts();
                    _launcher.RefreshGameRunningState();
                    SetPlayLabelFromUpdateAvailability();
                }
            }
        }

        /// <summary>
        /// Does nothing when no stop is running. It cancels before disposing so the pending stop
        /// sees cancellation on a live source, then recomputes the label at once rather than
        /// waiting for the stop to return.
        /// </summary>
        public void CancelGameStopping()
        {
            if (!_isStoppingGame)
            {
                return;
            }

            _stopGameCts?.Cancel();
            _isStoppingGame = false;
            DisposeStopGameCts();
            SetPlayLabelFromUpdateAvailability();
        }

        /// <summary>
        /// Calling it a second time does nothing, because the field is set to null after disposal.
        /// </summary>
        private void DisposeStopGameCts()
        {
            if (_stopGameCts == null)
            {
                return;
            }

            _stopGameCts.Dispose();
            _stopGameCts = null;
        }

        private void SetUpdateCompleteState(bool isComplete)
        {
            SetProgressCompleteState(isComplete);
        }

        public void SetProgressCompleteState(bool isComplete)
        {
            if (_progressComplete != null)
            {
                _progressComplete.SetActive(isComplete);
            }

            if (_progressUpdate != null)
            {
                _progressUpdate.SetActive(!isComplete);
            }
        }

        public void RefreshPlayButtonFromCurrentState()
        {
            SetPlayLabelFromUpdateAvailability();
        }

        private void SetPlayLabelFromUpdateAvailability()
        {
            ApplyPlayButtonState(ResolvePlayButtonState());
        }

        private UiMainPlayButtonState ResolvePlayButtonState()
        {
            var hasInstalledGameFiles = HasInstalledGameFiles();
            // A missing launcher or missing launcher data counts as no update available and a
            // failed update check.
            var isUpdateAvailable = _launcher != null && _launcher.Data != null && _launcher.Data.IsUpdateAvailable;
            var updateCheckSucceeded = _launcher != null && _launcher.Data != null && _launcher.Data.UpdateCheckSucceeded;
            var isValidating = IsValidating();
            // Snapshot of every input the presenter weighs for the button state. The presenter's
            // choice is its own, and none of it is computed here.
            var context = new UiPageMainStateContext(
                _isStoppingGame,
                _cancelRequested,
                IsGameRunning(),
                hasInstalledGameFiles,
                _pendingPatchActionAfterCancel,
                _updateCompleted,
                isUpdateAvailable,
                updateCheckSucceeded,
                isValidating);

            // With no presenter the result is Play, and the completion state is not refreshed.
            var state = _presenter != null
                ? _presenter.ResolvePlayButtonState(context)
                : new UiPageMainStateResolution(UiMainPlayButtonState.Play, false, _updateCompleted);

            // The completion flag and panels change only when the resolution asks for it. Any
            // caller that just wants the state still triggers these updates.
            if (state.ShouldRefreshCompletionState)
            {
                _updateCompleted = state.IsUpdateCompleted;
                SetUpdateCompletedValue(_updateCompleted);
                SetUpdateCompleteState(_updateCompleted);

                if (!hasInstalledGameFiles && _txtUpdateComplete != null)
                {
                    _txtUpdateComplete.SetActive(false);
                }
            }

            return state.State;
        }

        /// <summary>
        /// Only the stopping and canceling states disable the button. StopGame, Install, Update and
        /// any unmatched state leave it clickable.
        /// </summary>
        public void ApplyPlayButtonState(UiMainPlayButtonState state)
        {
            switch (state)
            {
                case UiMainPlayButtonState.StoppingGame:
                    SetPlayButtonState(false, _stoppingGameLabelText);
                    break;
                case UiMainPlayButtonState.BusyCanceling:
                    SetPlayButtonState(false, _cancelingLabelText);
                    break;
                case UiMainPlayButtonState.StopGame:
                    SetPlayButtonState(true, _stopGameLabelText);
                    break;
                case UiMainPlayButtonState.Install:
                    SetPlayButtonState(true, _installLabelText);
                    break;
                case UiMainPlayButtonState.Update:
                    SetPlayButtonState(true, _updateLabelText);
                    break;
                default:
                    SetPlayButtonState(true, _playLabelText);
                    break;
            }
        }

        public void SetPlayButtonState(bool interactable, string labelText)
        {
            if (_playButton != null)
            {
                _playButton.interactable = interactable;
            }

            if (_playButtonLabelTmp != null)
            {
                _playButtonLabelTmp.text = labelText;
            }

            if (_playButtonLabelSelectTmp != null)
            {
                _playButtonLabelSelectTmp.text = labelText;
            }

            if (_playButtonLabelPressTmp != null)
            {
                _playButtonLabelPressTmp.text = labelText;
            }
        }

        public void RefreshPlayerNameText()
        {
            // Returns early when neither the text nor a container is assigned. The chosen object
            // is shown or hidden by PlayerNicknameDisplayState.
            if (_playerNameText == null && _playerNameContainer == null)
            {
                return;
            }

            var data = _loginManager?.PlayerData;
            var targetObject = _playerNameContainer != null
                ? _playerNameContainer
                : _playerNameText != null
                    ? _playerNameText.transform.parent != null ? _playerNameText.transform.parent.gameObject : _playerNameText.gameObject
                    : null;
            var shouldHide = PlayerNicknameDisplayState.ShouldHide(data);

            if (targetObject != null)
            {
                targetObject.SetActive(!shouldHide);
            }

            if (shouldHide || _playerNameText == null)
            {
                return;
            }

            // Prefers Nickname, then Uuid, then "Unknown". For example, a blank Nickname with a
            // set Uuid shows the Uuid.
            var displayName = !string.IsNullOrWhiteSpace(data?.Nickname)
                ? data.Nickname
                : !string.IsNullOrWhiteSpace(data?.Uuid)
                    ? data.Uuid
                    : "Unknown";
            _playerNameText.text = displayName;
        }

        public void SetBuildSizeText(string buildSizeText)
        {
            // Blank or null input shows 0B.
            var value = string.IsNullOrWhiteSpace(buildSizeText) ? "0B" : buildSizeText;
            if (_buildSizeText != null)
            {
                _buildSizeText.text = value;
            }
        }

        public void SetBuildSizeVisible(bool visible)
        {
            if (_buildSizeText != null)
            {
                _buildSizeText.gameObject.SetActive(visible);
            }
        }


        public void SetBuildVersionText(string buildVersionText)
        {
            if (_buildVersionText != null)
            {
                // A null version becomes empty, and the text is re-shown on every call.
                _buildVersionText.text = buildVersionText ?? string.Empty;
                _buildVersionText.gameObject.SetActive(true);
            }
        }


        public void SetProgressText(string text)
        {
            if (_progressText != null)
            {
                // Blank or null input shows 0%.
                _progressText.text = string.IsNullOrWhiteSpace(text) ? "0%" : text;
            }
        }

        public void SetProgressOperationText(string text)
        {
            if (_progressOperationText != null)
            {
                _progressOperationText.text = text ?? string.Empty;
            }
        }

        public void SetProgressBarValue(float normalizedValue)
        {
            if (_progressBar != null)
            {
                // Clamped to the range 0 to 1, so 1.5 shows as full and -0.2 as empty.
                _progressBar.Progress = Mathf.Clamp01(normalizedValue);
            }
        }

        public void SetProgressBarVisible(bool visible)
        {
            if (_progressBar != null)
            {
                _progressBar.gameObject.SetActive(visible);
            }
        }

        public void SetUpdateInfoText(string text)
        {
            if (_updateInfoText != null)
            {
                _updateInfoText.text = text;
            }
        }

        public void SetUpdateCompleteVisible(bool visible)
        {
            if (_txtUpdateComplete != null)
            {
                _txtUpdateComplete.SetActive(visible);
            }
        }

        public void SetUpdateErrorText(string text)
        {
            if (_txtUpdateError != null)
            {
                var value = text ?? string.Empty;
                _txtUpdateError.text = value;
                // The error label is visible only when the text has non-whitespace characters, so
                // null or blank input hides it.
                _txtUpdateError.gameObject.SetActive(!string.IsNullOrWhiteSpace(value));
            }
        }

        public void TransitionToProgressAndHideStatusPopup()
        {
            // Closes the status popup at index 1 and swaps the panels. Because triggers stay set
            // until an animator consumes them, the opposite triggers are reset first so a stale
            // one cannot fire after this transition.
            if (_router != null && _popupsToShowViewId != null && _popupsToShowViewId.Length > 1)
            {
                _router.CloseViewAsync(_popupsToShowViewId[1]).Forget();
            }

            _animatorMain?.ResetTrigger("Open");
            _animatorProgress?.ResetTrigger("Close");
            _animatorMain?.SetTrigger("Close");
            _animatorProgress?.SetTrigger("Open");
        }

        public void TransitionToMainAndShowStatusPopup()
        {
            if (_router != null && _popupsToShowViewId != null && _popupsToShowViewId.Length > 1)
            {
                _router.OpenPopupAsync(_popupsToShowViewId[1]).Forget();
            }

            _animatorMain?.ResetTrigger("Close");
            _animatorProgress?.ResetTrigger("Open");
            _animatorMain?.SetTrigger("Open");
            _animatorProgress?.SetTrigger("Close");
        }

        /// <summary>
        /// Same panel swap as TransitionToMainAndShowStatusPopup, but it leaves the status popup
        /// untouched.
        /// </summary>
        public void TransitionToMainWithoutStatusPopup()
        {
            _animatorMain?.ResetTrigger("Close");
            _animatorProgress?.ResetTrigger("Open");
            _animatorMain?.SetTrigger("Open");
            _animatorProgress?.SetTrigger("Close");
        }


        private void OnDisable()
        {
            // Cancelling first clears the stop flag, so a pending BeginStopGameAsync skips its
            // cleanup. Then the presenter is unbound and each subscription from OnEnable is
            // removed.
            CancelGameStopping();
            _presenter?.Unbind();

            if (_launcher != null)
            {
                _launcher.OnGameProcessStateChanged -= OnGameProcessStateChanged;
            }

            if (_installGamePopup != null)
            {
                _installGamePopup.OnInstallConfirmed -= OnInstallPopupInstallConfirmed;
            }

            if (_playButton != null)
            {
                _playButton.onClick.RemoveListener(OnPlayButtonClicked);
            }

            if (_cancelButton != null)
            {
                _cancelButton.onClick.RemoveListener(OnCancelButtonClicked);
            }
        }

        private void OnDestroy()
        {
            // If OnDisable has already run, the stop flag is clear and this call returns at once.
            CancelGameStopping();
        }

        private void OnGameProcessStateChanged(bool isRunning)
        {
            // A process exit during a stop ends that stop here. With the flag cleared,
            // BeginStopGameAsync's finally block skips its own cleanup. Every event, running or
            // not, recomputes the button.
            if (!isRunning && _isStoppingGame)
            {
                _isStoppingGame = false;
                DisposeStopGameCts();
            }

            SetPlayLabelFromUpdateAvailability();
        }
        public bool HasInstalledGameFiles()
        {
            if (_launcher == null)
            {
                return false;
            }

            return _launcher.HasInstalledGameFiles();
        }


        /// <summary>
        /// True only when the install folder exists, the launcher does not report installed game
        /// files, and the folder still holds at least one file or subfolder, that is, something is
        /// present but not a recognized install.
        /// </summary>
        public bool HasPartialInstallArtifacts()
        {
            if (_launcher == null)
            {
                return false;
            }

            var installPath = _launcher.GetGameInstallPath();
            if (string.IsNullOrWhiteSpace(installPath) || !Directory.Exists(installPath))
            {
                return false;
            }

            if (HasInstalledGameFiles())
            {
                return false;
            }

            return Directory.EnumerateFileSystemEntries(installPath).Any();
        }

        public bool IsStoppingGame()
        {
            return _isStoppingGame;
        }

        public bool IsGameRunning()
        {
            return _launcher != null && _launcher.IsGameRunning();
        }

        public bool IsUpdateCompleted()
        {
            return _updateCompleted;
        }

        /// <summary>
        /// Passes false to the launcher's validate-and-repair and returns its result. Returns false
        /// when there is no launcher.
        /// </summary>
        public async UniTask<bool> RunFullValidateAndRepairAsync()
        {
            if (_launcher == null)
            {
                return false;
            }

            return await _launcher.FullValidateAndRepairAsync(false);
        }

        /// <summary>
        /// These forwarding methods call the launcher and do nothing when no launcher was found.
        /// </summary>
        public void StartLauncherUpdate()
        {
            _launcher?.OnStart();
        }

        public void RequestStartApp()
        {
            _launcher?.RequestStartApp();
        }

        public void RequestCancelValidation()
        {
            _launcher?.CancelValidation();
        }

        public void RequestCancelUpdate()
        {
            _launcher?.CancelUpdate();
        }

        public void SetPlayButtonBusyCanceling()
        {
            SetPlayButtonState(false, _cancelingLabelText);
        }

        /// <summary>
        /// These setters only store values and do not redraw the button. A caller that needs the
        /// label to reflect a change calls RefreshPlayButtonFromCurrentState afterwards.
        /// </summary>
        public void SetUpdateCompletedValue(bool value)
        {
            _updateCompleted = value;
        }

        public bool IsCancelRequested()
        {
            return _cancelRequested;
        }

        public void SetCancelRequestedValue(bool value)
        {
            _cancelRequested = value;
        }

        public bool IsValidating()
        {
            return _isValidating;
        }

        public void SetValidatingValue(bool value)
        {
            _isValidating = value;
        }

        public UiMainPendingPatchAction GetPendingPatchActionAfterCancel()
        {
            return _pendingPatchActionAfterCancel;
        }

        public void SetPendingPatchActionAfterCancel(UiMainPendingPatchAction value)
        {
            _pendingPatchActionAfterCancel = value;
        }
    }
}
