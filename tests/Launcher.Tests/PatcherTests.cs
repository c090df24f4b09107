/*
 * End-to-end checks of the launcher's install, update, repair, cancel, error, game-run and
 * uninstall flows, each run through a TestScene over its own temporary remote build and launcher
 * root. Each test clicks named buttons and reads named texts, then polls with Until or
 * UntilPlayButton for the play button label that marks the end of a background step. It then
 * checks files under the install folder. Progress is checked by recording rendered screens before
 * the action starts and matching them afterward with regular expressions.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Launcher.UI.Architecture;
using UnityEngine;
using Xunit;

namespace Launcher.Tests
{
    public class PatcherTests
    {
        /// <summary>
        /// The error text expected when writing data.bin fails because a directory sits at that
        /// path.
        /// </summary>
        private const string FileInterferenceText = "Download failed. Antivirus or another app may be blocking game files. Add the folder to exceptions and retry.";

        /// <summary>
        /// The regex is not anchored, so the assertion passes if any recorded screen contains a
        /// match anywhere in its text.
        /// </summary>
        private static void AssertShown(List<string> screens, string pattern)
        {
            Assert.Contains(screens, screen => Regex.IsMatch(screen, pattern));
        }

        [Fact]
        public void InstallFromPlayCompletesAndOffersPlay()
        {
            using var test = new TestScene().Load().OpenMain();
            Assert.Equal("Install", test.Text("PlayButton"));
            Assert.Equal("49B", test.Text("BuildSize"));

            // Recording has to start before the click, or the installing screens are missed.
            List<string> screens = test.RecordScreens();

            test.Click("PlayButton");
            // When nothing is installed and no custom path is set, Play opens the install popup
            // instead of starting the download.
            Assert.True(EngineLoop.Run(() => test.Scene.View("InstallGamePopup").activeSelf));
            test.Click("InstallButton");

            test.UntilPlayButton("Play");
            Assert.False(EngineLoop.Run(() => test.Scene.View("InstallGamePopup").activeSelf));
            Assert.Equal("data 1.0.0", File.ReadAllText(Path.Combine(test.Install, "data.bin")));
            // 10B of 49B shows as 20%, and the bar's 20 cells give 4 filled ones. The VERIFYING
            // check below gives 10 of 20 at 50%.
            AssertShown(screens, @"Operation: INSTALLING\n  Percent: 20%\n  Info: Installing\.\.\. - 10B/49B - [\d.]+[KMG]?B/s\n  ProgressBar: \[####-+\] 20%");
            // 39B is the 49B shown at start less the 10B in the progress line above.
            AssertShown(screens, @"BuildSize: 39B");
            Assert.Equal("1.0.0", test.Text("BuildVersion"));
            // After the install, the size label reads null.
            Assert.Null(test.Text("BuildSize"));
            Assert.Equal("Ready to play", test.Text("Ready"));
            Assert.Equal("Update complete", test.Text("UpdateComplete"));
        }

        [Fact]
        public void NewerRemoteBuildIsOfferedAsUpdateAndDownloaded()
        {
            using var test = new TestScene().Load().OpenMain();
            test.InstallFromPlay();
            test.WriteRemote("2.0.0", "data 2.0.0");

            // Reload unloads the scene and loads it again over the same folders and auth URL, so
            // the 1.0.0 install stays and the new remote version is seen at start.
            test.Reload().OpenMain();
            Assert.Equal("Update", test.Text("PlayButton"));
            List<string> screens = test.RecordScreens();
            // An installed build with a newer remote version updates on one click, with no popup.
            test.Click("PlayButton");

            test.UntilPlayButton("Play");
            Assert.Equal("data 2.0.0", File.ReadAllText(Path.Combine(test.Install, "data.bin")));
            Assert.Equal("2.0.0", test.Text("BuildVersion"));
            AssertShown(screens, @"Operation: UPDATING\n  Percent: 0%\n  Info: Downloading Patch\.\.\.");
        }

        [Fact]
        public void CanceledInstallOffersInstallAgain()
        {
            using var test = new TestScene().Load().OpenMain();
            test.Click("PlayButton");

            // Both clicks and the label read run in one engine step, so the label is caught in its
            // canceling state before the background install can finish.
            string labelAfterCancel = EngineLoop.Run(() =>
            {
                test.Scene.Click("InstallButton");
                test.Scene.Click("CancelButton");
                return test.Scene.Text("PlayButton");
            });

            Assert.Equal("Canceling...", labelAfterCancel);
            test.UntilPlayButton("Install");
            // No installed-version marker may be left after a cancel, which is why Play offers
            // Install again.
            Assert.False(File.Exists(Path.Combine(test.Install, ".installed_version")));
        }

        [Fact]
        public void InstallOverLeftoverFilesVerifiesThenRepairs()
        {
            using var test = new TestScene();
            Directory.CreateDirectory(test.Install);
            // The files are written before Load so that the scene finds them at start.
            File.WriteAllText(Path.Combine(test.Install, "game.sh"), TestScene.GameScript);
            File.WriteAllText(Path.Combine(test.Install, "data.bin"), "damaged!!!");
            test.Load().OpenMain();
            List<string> screens = test.RecordScreens();

            test.InstallFromPlay();

            Assert.Equal("data 1.0.0", File.ReadAllText(Path.Combine(test.Install, "data.bin")));
            // The leftover files are verified first, and only the damaged data.bin is repaired.
            AssertShown(screens, @"Operation: VERIFYING\n  Percent: 50%\n  Info: \n  ProgressBar: \[#{10}-{10}\] 50%");
            AssertShown(screens, @"Operation: REPAIRING\n  Percent: 100%\n  Info: Repairing data\.bin\n");
        }

        [Fact]
        public void FailedUpdateShowsTheShortErrorText()
        {
            using var test = new TestScene().Load().OpenMain();
            test.InstallFromPlay();
            test.WriteRemote("2.0.0", "data 2.0.0");
            File.Delete(Path.Combine(test.Install, "data.bin"));
            // A directory in place of data.bin makes writing the new data.bin fail during the
            // update.
            Directory.CreateDirectory(Path.Combine(test.Install, "data.bin"));

            test.Reload().OpenMain();
            test.Click("PlayButton");

            test.Until(() => test.Scene.Text("UpdateError") == FileInterferenceText);
            // After a failed update the button still offers Update.
            Assert.Equal("Update", test.Text("PlayButton"));

            // Deleting the remote build folder turns the next attempt into a server-unreachable
            // error that names the remote path.
            Directory.Delete(Path.Combine(test.Remote, "build"), true);
            test.Click("PlayButton");
            // The error is read at once, with no polling.
            Assert.Equal("The update server cannot be reached: " + test.Remote, test.Text("UpdateError"));
            Assert.Equal("Update", test.Text("PlayButton"));
        }

        [Fact]
        public void PlayStartsTheGameAndExitGameStopsIt()
        {
            using var test = new TestScene().Load().OpenMain();
            test.InstallFromPlay();

            // The installed game.sh loops forever, so the game keeps running until it is stopped.
            test.Click("PlayButton");
            test.UntilPlayButton("Exit Game");
            Assert.True(EngineLoop.Run(() => test.Scene.Launcher.IsGameRunning()));

            // The click and the read share one engine step, so the transient Stopping label is
            // seen.
            Assert.Equal("Stopping...", EngineLoop.Run(() =>
            {
                test.Scene.Click("PlayButton");
                return test.Scene.Text("PlayButton");
            }));
            test.UntilPlayButton("Play");
            Assert.False(EngineLoop.Run(() => test.Scene.Launcher.IsGameRunning()));

            test.Click("PlayButton");
            test.UntilPlayButton("Exit Game");
            // When Cancel is clicked right after the stop request, the label must no longer read
            // Stopping. Dispose then stops any game still running.
            Assert.Equal(("Stopping...", false), EngineLoop.Run(() =>
            {
                test.Scene.Click("PlayButton");
                string stopping = test.Scene.Text("PlayButton");
                test.Scene.Click("CancelButton");
                return (stopping, test.Scene.Text("PlayButton") == "Stopping...");
            }));
        }

        [Fact]
        public void FacadeSetsCustomPathReportsIntegrityAndUninstalls()
        {
            using var test = new TestScene().Load().OpenMain();
            var facade = new LauncherBaseUiFacade(test.Scene.Launcher);
            string customPath = Path.Combine(test.Root, "Custom");
            string changedPaths = null;
            // The event passes the launcher root and the new install path, which are joined here
            // so one assertion can check both.
            facade.OnInstallPathsChanged += (root, install) => changedPaths = root + "|" + install;

            Assert.Equal(test.Root, facade.GetLauncherRootPath());
            Assert.Equal(test.Root, facade.GetLauncherDisplayPath());
            Assert.Equal("Integrity status: not installed", facade.GetInstallIntegrityStatusText());
            // A whitespace path is refused, and so is the path of an existing file.
            Assert.False(facade.TrySetCustomGameInstallPath(" "));
            Assert.False(facade.TrySetCustomGameInstallPath(Path.Combine(test.Remote, "version.txt")));
            // The call runs inside an engine step because it raises the paths-changed event and
            // updates the scene.
            Assert.True(EngineLoop.Run(() => facade.TrySetCustomGameInstallPath(customPath)));
            Assert.Equal(test.Root + "|" + customPath, changedPaths);
            Assert.True(facade.HasCustomGameInstallPathConfigured());

            // With a custom path the install starts at once, without the popup.
            test.Click("PlayButton");
            test.UntilPlayButton("Play");
            Assert.True(File.Exists(Path.Combine(customPath, "data.bin")));
            Assert.Equal("Integrity status: OK", facade.GetInstallIntegrityStatusText());
            // Changing one installed file is enough for the integrity text to report one file
            // missing or changed.
            File.WriteAllText(Path.Combine(customPath, "data.bin"), "changed");
            Assert.Equal("Integrity status: 1 file(s) missing or changed", facade.GetInstallIntegrityStatusText());

            test.Click("PlayButton");
            test.UntilPlayButton("Exit Game");
            // Uninstall is refused while the game runs, and the reason comes back through the out
            // parameter.
            Assert.False(facade.TryUninstallGameInstall(out string refusal));
            Assert.Equal("The game is running. Exit it first.", refusal);
            test.Click("PlayButton");
            test.UntilPlayButton("Play");

            // Once the game is stopped, uninstall deletes the custom folder and Play goes back to
            // offering Install.
            Assert.True(EngineLoop.Run(() => facade.TryUninstallGameInstall(out string _)));
            Assert.False(Directory.Exists(customPath));
            Assert.Equal("Install", test.Text("PlayButton"));
        }
    }
}
