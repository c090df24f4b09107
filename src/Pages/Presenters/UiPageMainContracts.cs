using Cysharp.Threading.Tasks;

namespace Launcher.UI.Pages.Presenters
{
    public interface IUiPageMainView
    {
        void RefreshPlayButtonFromCurrentState();
        void RefreshPlayerNameText();
        void SetPlayButtonBusyCanceling();
        void SetUpdateCompletedValue(bool value);
        void SetProgressCompleteState(bool isComplete);
        void SetProgressText(string text);
        void SetProgressOperationText(string text);
        void SetProgressBarValue(float normalizedValue);
        void SetProgressBarVisible(bool visible);
        void SetBuildSizeText(string buildSizeText);
        void SetBuildSizeVisible(bool visible);
        void SetBuildVersionText(string buildVersionText);
        void SetUpdateInfoText(string text);
        void SetUpdateCompleteVisible(bool visible);
        void SetUpdateErrorText(string text);
        void TransitionToProgressAndHideStatusPopup();
        void TransitionToMainAndShowStatusPopup();
        void TransitionToMainWithoutStatusPopup();
    }

    public interface IUiPageMainRuntimeState
    {
        bool IsStoppingGame();
        bool IsGameRunning();
        bool HasInstalledGameFiles();
        bool HasPartialInstallArtifacts();
        bool IsUpdateCompleted();
        void SetUpdateCompletedValue(bool value);
        bool IsCancelRequested();
        void SetCancelRequestedValue(bool value);
        bool IsValidating();
        void SetValidatingValue(bool value);
        UiMainPendingPatchAction GetPendingPatchActionAfterCancel();
        void SetPendingPatchActionAfterCancel(UiMainPendingPatchAction value);
        UniTask BeginStopGameAsync();
        void CancelGameStopping();
        UniTask<bool> RunFullValidateAndRepairAsync();
        void StartLauncherUpdate();
        void RequestStartApp();
        void RequestCancelValidation();
        void RequestCancelUpdate();
    }

    public enum UiPageMainIntent
    {
        RefreshUi,
        PlayClicked,
        CancelClicked
    }

    public enum UiMainPlayButtonState
    {
        Play,
        Install,
        Update,
        StopGame,
        StoppingGame,
        BusyCanceling
    }

    /// <summary>
    /// The patch action a cancel leaves behind, so the same Install or Update is offered again.
    /// </summary>
    public enum UiMainPendingPatchAction
    {
        None,
        Install,
        Update
    }

    /// <summary>
    /// Snapshot of the flags the play button state is resolved from.
    /// </summary>
    public sealed class UiPageMainStateContext
    {
        public UiPageMainStateContext(
            bool isStoppingGame,
            bool isBusyCanceling,
            bool isGameRunning,
            bool hasInstalledGame,
            UiMainPendingPatchAction pendingPatchActionAfterCancel,
            bool isUpdateCompleted,
            bool isUpdateAvailable,
            bool updateCheckSucceeded,
            bool isVerificationStarted)
        {
            IsStoppingGame = isStoppingGame;
            IsBusyCanceling = isBusyCanceling;
            IsGameRunning = isGameRunning;
            HasInstalledGame = hasInstalledGame;
            PendingPatchActionAfterCancel = pendingPatchActionAfterCancel;
            IsUpdateCompleted = isUpdateCompleted;
            IsUpdateAvailable = isUpdateAvailable;
            UpdateCheckSucceeded = updateCheckSucceeded;
            IsVerificationStarted = isVerificationStarted;
        }

        public bool IsStoppingGame { get; }
        public bool IsBusyCanceling { get; }
        public bool IsGameRunning { get; }
        public bool HasInstalledGame { get; }
        public UiMainPendingPatchAction PendingPatchActionAfterCancel { get; }
        public bool IsUpdateCompleted { get; }
        public bool IsUpdateAvailable { get; }
        public bool UpdateCheckSucceeded { get; }
        public bool IsVerificationStarted { get; }
    }

    /// <summary>
    /// The resolved play button state, and whether the page syncs its completion flag to
    /// IsUpdateCompleted.
    /// </summary>
    public sealed class UiPageMainStateResolution
    {
        public UiPageMainStateResolution(UiMainPlayButtonState state, bool shouldRefreshCompletionState, bool isUpdateCompleted)
        {
            State = state;
            ShouldRefreshCompletionState = shouldRefreshCompletionState;
            IsUpdateCompleted = isUpdateCompleted;
        }

        public UiMainPlayButtonState State { get; }
        public bool ShouldRefreshCompletionState { get; }
        public bool IsUpdateCompleted { get; }
    }
}
