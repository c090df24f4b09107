/*
 * Tests the main page presenter only through its public surface: ResolvePlayButtonState, and the
 * launcher events raised on a fake facade. The fake view records what the presenter shows. Returns
 * on the fake state and launcher set the values the presenter reads. Every test gets a new fake
 * view, state and launcher, and a new presenter.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Launcher.UI.Architecture;
using Launcher.UI.Pages.Presenters;
using Xunit;
using static Launcher.UI.Pages.Presenters.UiMainPlayButtonState;

namespace Launcher.Tests
{
    /// <summary>
    /// The main page presenter's rules, driven through its intents and the launcher events it
    /// listens to, with a view, runtime state and launcher facade of the test's own.
    /// </summary>
    public class MainPresenterRuleTests
    {
        /// <summary>
        /// Fixed texts the presenter is expected to show in place of raw exception messages.
        /// </summary>
        private const string InternetText = "Internet problem. Check your connection and try again.";
        private const string GenericText = "Something went wrong. Please try again.";
        private const string FileInterferenceText = "Download failed. Antivirus or another app may be blocking game files. Add the folder to exceptions and retry.";

        private readonly Fake<IUiPageMainView> _view = Fake<IUiPageMainView>.Create();
        private readonly Fake<IUiPageMainRuntimeState> _state = Fake<IUiPageMainRuntimeState>.Create();
        private readonly Fake<ILauncherUiFacade> _launcher = Fake<ILauncherUiFacade>.Create();
        private readonly UiPageMainPresenter _presenter;

        public MainPresenterRuleTests()
        {
            _presenter = new UiPageMainPresenter(_view.Proxy, _state.Proxy, _launcher.Proxy, null);
            // Must come before any Raise: the tests rely on the handlers the presenter has
            // subscribed on the fake launcher by this point, and Raise throws for an event with
            // none.
            _presenter.Bind();
        }

        [Fact]
        public void PlayButtonStateFollowsThePriorityOrder()
        {
            // The defaults describe an installed, idle game whose update check succeeded, so each
            // case below turns on only the flags it tests.
            UiPageMainStateResolution Resolve(
                bool stopping = false, bool canceling = false, bool running = false, bool installed = true,
                UiMainPendingPatchAction pending = UiMainPendingPatchAction.None, bool completed = false,
                bool available = false, bool checkSucceeded = true, bool verifying = false)
            {
                return _presenter.ResolvePlayButtonState(new UiPageMainStateContext(
                    stopping, canceling, running, installed, pending, completed, available, checkSucceeded, verifying));
            }

            // Every flag here is true except installed, yet stopping wins. Each following line
            // then drops the flag that won, which traces the order stopping, canceling, running,
            // not installed.
            Assert.Equal(StoppingGame, Resolve(stopping: true, canceling: true, running: true, installed: false).State);
            Assert.Equal(BusyCanceling, Resolve(canceling: true, running: true, installed: false).State);
            Assert.Equal(StopGame, Resolve(running: true, installed: false).State);
            // Install is chosen even though an update is pending and completed. The completion
            // state is refreshed but not reported as completed.
            UiPageMainStateResolution notInstalled = Resolve(installed: false, pending: UiMainPendingPatchAction.Update, completed: true);
            Assert.Equal((Install, true, false), (notInstalled.State, notInstalled.ShouldRefreshCompletionState, notInstalled.IsUpdateCompleted));
            UiPageMainStateResolution pending = Resolve(pending: UiMainPendingPatchAction.Update);
            Assert.Equal((Update, false), (pending.State, pending.ShouldRefreshCompletionState));
            Assert.Equal(Install, Resolve(pending: UiMainPendingPatchAction.Install, available: true).State);
            UiPageMainStateResolution upToDate = Resolve(pending: UiMainPendingPatchAction.Update, completed: true);
            Assert.Equal((Play, true, true), (upToDate.State, upToDate.ShouldRefreshCompletionState, upToDate.IsUpdateCompleted));
            Assert.Equal(Update, Resolve(available: true, completed: true).State);
            // Verifying keeps Play but never reports the update as completed, and neither does a
            // failed update check.
            UiPageMainStateResolution verifying = Resolve(verifying: true);
            Assert.Equal((Play, false), (verifying.State, verifying.IsUpdateCompleted));
            Assert.False(Resolve(checkSucceeded: false).IsUpdateCompleted);
        }

        [Fact]
        public void FailuresShowShortUserFacingErrorText()
        {
            // Raises the launcher's update failure event and returns the text the presenter passed
            // to the view.
            string UpdateFailed(Exception exception)
            {
                _launcher.Raise("OnUpdateFailed", exception);
                return (string)_view.Last("SetUpdateErrorText");
            }

            // The SocketException is only the inner exception here, so inner exceptions are
            // examined as well as the outer one.
            Assert.Equal(InternetText, UpdateFailed(new IOException("Read failed", new SocketException())));
            Assert.Equal(InternetText, UpdateFailed(new WebException("Failed", WebExceptionStatus.ConnectFailure)));
            // A protocol error shows the exception's own message, unlike the connect failure
            // above.
            Assert.Equal("Forbidden", UpdateFailed(new WebException("Forbidden", WebExceptionStatus.ProtocolError)));
            Assert.Equal(FileInterferenceText, UpdateFailed(new UnauthorizedAccessException("Access to the path '/game/data.bin' is denied.")));
            // The AggregateException is unwrapped to its inner IOException, and that exception's
            // message is shown.
            Assert.Equal("Disk full", UpdateFailed(new AggregateException(new IOException("Disk full"))));
            Assert.Equal(GenericText, UpdateFailed(new NullReferenceException()));
            // The 166-character message becomes 160 characters: it is cut inside the b's and the
            // last three characters are "...".
            string cut = UpdateFailed(new IOException(new string('a', 150) + " bbbbbbbbbb cccc"));
            Assert.Equal(new string('a', 150) + " bbbbbb...", cut);

            _launcher.Raise("OnValidationFailed", new TimeoutException());
            Assert.Equal(InternetText, _view.Last("SetUpdateErrorText"));
            // Only the message after the exception type name is shown, and the stack trace line is
            // dropped.
            _launcher.Raise("OnUpdatePrecheckFailed", "System.IO.IOException: The install folder is not writable\n   at Launcher.Precheck()");
            Assert.Equal("The install folder is not writable", _view.Last("SetUpdateErrorText"));
            _launcher.Raise("OnUpdatePrecheckFailed", "Sharing violation on data.bin");
            Assert.Equal(FileInterferenceText, _view.Last("SetUpdateErrorText"));
        }

        [Fact]
        public void BuildSizeHidesZeroSizesAndShowsRemainingBytesWhileUpdating()
        {
            // Sets the launcher's current size and raises its change event with the same text,
            // then returns the last visibility the view got.
            bool SizeShownFor(string buildSizeText)
            {
                _launcher.Returns["CurrentBuildSizeText"] = buildSizeText;
                _launcher.Raise("OnBuildSizeTextChanged", buildSizeText);
                return (bool)_view.Last("SetBuildSizeVisible");
            }

            // Blank text, "0 B" and "0,0 MB" all count as zero and are hidden, while "1,5 GB" is
            // shown.
            Assert.False(SizeShownFor(" "));
            Assert.False(SizeShownFor("0 B"));
            Assert.False(SizeShownFor("0,0 MB"));
            Assert.True(SizeShownFor("1,5 GB"));
            Assert.Equal("1,5 GB", _view.Last("SetBuildSizeText"));
            // Once game files are installed, the size stays hidden even when it is not zero.
            _state.Returns["HasInstalledGameFiles"] = true;
            Assert.False(SizeShownFor("1,5 GB"));

            _launcher.Returns["IsUpdating"] = true;
            _launcher.Returns["CurrentUpdateTotalBytes"] = 500_000_000L;
            _launcher.Returns["CurrentUpdateDownloadedBytes"] = 120_000_000L;
            _launcher.Raise("OnUpdateProgressValueChanged", 0.24f);
            // 500,000,000 - 120,000,000 leaves 380,000,000 bytes to download, shown as "380MB".
            Assert.Equal("380MB", _view.Last("SetBuildSizeText"));
            _launcher.Returns["CurrentUpdateDownloadedBytes"] = 600_000_000L;
            _launcher.Raise("OnUpdateProgressValueChanged", 1f);
            // When 600,000,000 bytes are downloaded out of 500,000,000, the remaining size is
            // shown as "0B" and does not go below zero.
            Assert.Equal("0B", _view.Last("SetBuildSizeText"));
        }

        [Fact]
        public void ProgressTitleAndInfoFollowTheOperationPriority()
        {
            (object, object) Shown()
            {
                return (_view.Last("SetProgressOperationText"), _view.Last("SetUpdateInfoText"));
            }

            _launcher.Raise("OnLogTextChanged", "Installing files");
            Assert.Equal(("INSTALLING", "Installing..."), Shown());
            _launcher.Raise("OnSizeProgressTextChanged", "120MB/500MB");
            // Info becomes the action text, the size progress and the speed, joined by " - ".
            // Speed is "0B/s" while no speed text has been received.
            Assert.Equal(("INSTALLING", "Installing... - 120MB/500MB - 0B/s"), Shown());

            // With an update pending, "Installing" log lines count as patch downloads and are
            // shown under UPDATING.
            _state.Returns["GetPendingPatchActionAfterCancel"] = UiMainPendingPatchAction.Update;
            _launcher.Raise("OnLogTextChanged", "Installing data.bin");
            Assert.Equal(("UPDATING", "Downloading Patch... - 120MB/500MB - 0B/s"), Shown());
            _launcher.Raise("OnLogTextChanged", "Updating data.bin");
            // While a patch is applied, the info shows no size and no speed.
            Assert.Equal(("UPDATING", "Applying Patch..."), Shown());
            _launcher.Raise("OnLogTextChanged", "Re-downloading data.bin");
            // A re-download shows the log line itself as the action, under REPAIRING.
            Assert.Equal(("REPAIRING", "Re-downloading data.bin - 120MB/500MB - 0B/s"), Shown());

            // Validation outranks every other operation and empties the info text, even when a new
            // speed arrives.
            _state.Returns["IsValidating"] = true;
            _launcher.Raise("OnDownloadSpeedTextChanged", "3MB/s");
            Assert.Equal(("VERIFYING", string.Empty), Shown());
        }

        [Fact]
        public void ValidationProgressSetsThePercentAndOnlyFullProgressCompletes()
        {
            // 37 of 50 files is 0.74, so the text is "74%" and the bar is set to 0.74.
            _launcher.Raise("OnValidationProgress", 37, 50, "data.bin");
            Assert.Equal("74%", _view.Last("SetProgressText"));
            Assert.Equal(0.74f, (float)_view.Last("SetProgressBarValue"), 3);
            // 51 of 50 is capped at "100%".
            _launcher.Raise("OnValidationProgress", 51, 50, "data.bin");
            Assert.Equal("100%", _view.Last("SetProgressText"));
            // Calls is cleared here so that WasCalled checks below see only what came after this
            // point.
            _view.Calls.Clear();
            // A total of zero files sets no progress text.
            _launcher.Raise("OnValidationProgress", 1, 0, "game.sh");
            Assert.False(_view.WasCalled("SetProgressText"));

            // Neither the padded " 99.5 % " nor "99,5%" under a German culture marks progress as
            // complete. Only an exact "100%" does.
            _launcher.Raise("OnUpdateProgressTextChanged", " 99.5 % ");
            CultureInfo culture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            _launcher.Raise("OnUpdateProgressTextChanged", "99,5%");
            CultureInfo.CurrentCulture = culture;
            Assert.False(_view.WasCalled("SetProgressCompleteState"));
            _launcher.Raise("OnUpdateProgressTextChanged", "100%");
            Assert.True((bool)_view.Last("SetProgressCompleteState"));
        }
    }
}
