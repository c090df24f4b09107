/*
 * Unit checks of the sign-in presenter's rules, the login URL builders and the route table, plus
 * one scene check that the router resolves route keys. Presenter tests run against fake view and
 * auth objects: values set in Returns by member name feed the presenter, and Last, WasCalled and
 * Raise inspect calls or raise events. The URL and route table checks work on plain values with no
 * scene.
 */
using Launcher.Auth;
using Launcher.UI.Architecture;
using Launcher.UI.Pages.Presenters;
using MHLab.Patch.Launcher.Scripts;
using UnityEngine;
using Xunit;

namespace Launcher.Tests
{
    public class RuleTests
    {
        private readonly Fake<IUiPageSignInView> _signInView = Fake<IUiPageSignInView>.Create();
        private readonly Fake<IAuthFacade> _auth = Fake<IAuthFacade>.Create();
        private readonly UiPageSignInPresenter _signInPresenter;

        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets fresh fakes and a freshly
        /// bound presenter.
        /// </summary>
        public RuleTests()
        {
            _signInView.Returns["ResolveLauncherVersion"] = "1.2";
            _signInView.Returns["VersionPrefix"] = "v";
            _signInView.Returns["UnknownVersionLabel"] = "-";
            _signInView.Returns["DefaultLoginFailedText"] = "Login failed";
            _signInPresenter = new UiPageSignInPresenter(_signInView.Proxy, _auth.Proxy);
            // The login-failure test raises the event on the fake without calling anything else,
            // so it depends on this Bind.
            _signInPresenter.Bind();
        }

        [Fact]
        public void SignInVersionTextTakesThePrefixAndTheUnknownLabel()
        {
            // The prefix "v" and the version "1.2" give "v1.2". A blank version falls back to the
            // unknown label and gives "v-". With an empty prefix the text is "-", which is also
            // passed to NotifyVersionTextChanged.
            _signInPresenter.HandleIntent(UiPageSignInIntent.ViewEnabled);
            Assert.Equal("v1.2", _signInView.Last("SetVersionText"));
            _signInView.Returns["ResolveLauncherVersion"] = " ";
            _signInPresenter.HandleIntent(UiPageSignInIntent.RefreshVersion);
            Assert.Equal("v-", _signInView.Last("SetVersionText"));
            _signInView.Returns["VersionPrefix"] = "";
            _signInPresenter.HandleIntent(UiPageSignInIntent.RefreshVersion);
            Assert.Equal("-", _signInView.Last("NotifyVersionTextChanged"));
        }

        [Fact]
        public void SignInFailureWithoutMessageShowsTheDefaultText()
        {
            // A whitespace-only failure message is replaced by the view's default text, while a
            // real message is shown as given.
            _auth.Raise("OnLoginFailed", " ");
            Assert.Equal("Login failed", _signInView.Last("SetErrorText"));
            _auth.Raise("OnLoginFailed", "Server busy");
            Assert.Equal("Server busy", _signInView.Last("SetErrorText"));
        }

        [Fact]
        public void SignedInPlayerSkipsTheSignInPage()
        {
            _auth.Returns["IsLoggedIn"] = true;
            // A signed-in player is sent on to the next page before any version text is set.
            _signInPresenter.HandleIntent(UiPageSignInIntent.ViewEnabled);
            Assert.True(_signInView.WasCalled("OpenNextPage"));
            Assert.False(_signInView.WasCalled("SetVersionText"));
        }

        [Fact]
        public void LoginConfigUrlsTakeTheAppIdAndTheTemplate()
        {
            var config = new LoginConfig
            {
                BaseUrl = "http://auth.test",
                LauncherConfig = new LauncherConfig { AppId = "game" },
                PlayerDataUrlTemplate = "http://auth.test/players/{uuid}?app={app}"
            };

            // The app id is appended as the app query value. In the player-data template only
            // {app} is filled and {uuid} is left in place.
            Assert.Equal("http://auth.test/api/me?app=game", config.ValidateSessionUrl());
            Assert.Equal("http://auth.test/api/claim_login_attempt?attempt=7&app=game", config.ClaimLoginAttemptUrl("7"));
            Assert.Equal("http://auth.test/players/{uuid}?app=game", config.GetPlayerDataUrl());
            config.PlayerDataUrlTemplate = " ";
            // A blank template yields an empty string rather than a URL.
            Assert.Equal(string.Empty, config.GetPlayerDataUrl());
            config.LauncherConfig = null;
            // With no launcher config the app value is empty, but the URL is still built.
            Assert.Equal("http://auth.test/api/create_login_attempt?app=", config.CreateLoginAttemptUrl);
        }

        [Fact]
        public void RouteTableLookupRules()
        {
            ILauncherRouteTable table = LauncherScene.LauncherScene.CreateRouteTable(
                ("Main", "MainView"), ("Main", "OtherView"), ("Blank", " "), ("Blank", "LaterView"));

            // For a duplicated key the first entry wins, so Main maps to MainView and not
            // OtherView.
            Assert.True(table.TryGetViewId("Main", out string viewId));
            Assert.Equal("MainView", viewId);
            // Lookup is case-sensitive, and a blank key finds nothing.
            Assert.False(table.TryGetViewId("main", out _));
            Assert.False(table.TryGetViewId(" ", out _));
            // Blank's first entry is blank, so the lookup fails with a null view id even though a
            // later entry names LaterView.
            Assert.False(table.TryGetViewId("Blank", out viewId));
            Assert.Null(viewId);
        }

        [Fact]
        public void RouteKeyOpensTheViewTheTableMapsItTo()
        {
            using var test = new TestScene().Load();

            // The scene is still on the sign-in page here, and the popup is opened by its route
            // key.
            EngineLoop.Run(() => test.Scene.Router.OpenPopupAsync("InstallGame"));
            Assert.True(EngineLoop.Run(() => test.Scene.View("InstallGamePopup").activeSelf));
            EngineLoop.Run(() => test.Scene.Router.CloseViewAsync("InstallGame"));
            Assert.False(EngineLoop.Run(() => test.Scene.View("InstallGamePopup").activeSelf));

            // A view id passed as a route key opens nothing.
            EngineLoop.Run(() => test.Scene.Router.OpenPopupAsync("InstallGamePopup"));
            Assert.False(EngineLoop.Run(() => test.Scene.View("InstallGamePopup").activeSelf));
        }
    }
}
