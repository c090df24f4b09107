/*
 * Sign-in flows run through a full TestScene: the sign-in page, a failing service, a session kept
 * across restarts, and the account popup on the main page. Tests that must succeed load against
 * the shared local auth server. The default Load points at a port with nothing listening.
 * ApproveLogin finds the login URL the launcher printed and fetches it with a nickname, standing
 * in for the player's browser.
 */
using Xunit;

namespace Launcher.Tests
{
    public class SignInTests
    {
        [Fact]
        public void SignInFromTheSignInPageWalksThroughEnterToMain()
        {
            // AuthUrl starts one local auth server for the whole test run, the first time it is
            // read.
            using var test = new TestScene().Load(TestScene.AuthUrl);
            Assert.Equal("v" + UnityEngine.Application.version, test.Text("Version"));

            test.Click("SignInButton");
            test.ApproveLogin("Alice");

            test.Until(() => test.Scene.View("Main").activeSelf);
            test.UntilPlayButton("Install");
            Assert.False(test.Scene.View("SignIn").activeSelf);
            Assert.Equal("Alice", test.Text("PlayerName"));
        }

        [Fact]
        public void FailedSignInShowsItsMessageOnThePage()
        {
            // Without an auth URL the scene signs in against a closed local port.
            using var test = new TestScene().Load();

            test.Click("SignInButton");

            // The error arrives in the background, so the test polls until it is non-empty.
            test.Until(() => test.Scene.Text("Error") != string.Empty);
            Assert.Contains("Connection refused", test.Text("Error"));
            Assert.True(test.Scene.View("SignIn").activeSelf);
        }

        [Fact]
        public void KeptSessionSignsInAtTheNextStartWithoutTheBrowser()
        {
            using var test = new TestScene().Load(TestScene.AuthUrl);
            test.Click("SignInButton");
            test.ApproveLogin("Bob");
            test.Until(() => test.Scene.View("Main").activeSelf);
            string loginPage = test.LastOpenedUrl();

            test.Reload();

            test.Until(() => test.Scene.View("Main").activeSelf);
            Assert.Equal("Bob", test.Text("PlayerName"));
            // An unchanged last opened URL shows that the restart signed in without printing a new
            // login page.
            Assert.Equal(loginPage, test.LastOpenedUrl());
        }

        [Fact]
        public void AccountPopupSignsInCancelsAndSignsOut()
        {
            using var test = new TestScene().Load(TestScene.AuthUrl).OpenMain();
            // Opening Main directly skips sign-in, so no player name is shown yet.
            Assert.Null(test.Text("PlayerName"));

            test.Click("LoginButton");
            Assert.Equal("Waiting for login...", test.Text("Status"));
            test.Click("CancelLoginButton");
            Assert.Equal("Sign In", test.Text("LoginButton"));

            test.Click("LoginButton");
            test.ApproveLogin("Carol");
            test.Until(() => test.Scene.Text("Nickname") == "Carol");
            Assert.Equal("Carol", test.Text("PlayerName"));

            test.Click("LogoutButton");
            test.Until(() => test.Scene.Text("LoginButton") == "Sign In");
            Assert.Null(test.Text("PlayerName"));
            // After sign-out no session is kept, so a restart lands on the sign-in page.
            test.Reload();
            Assert.True(test.Scene.View("SignIn").activeSelf);
        }
    }
}
