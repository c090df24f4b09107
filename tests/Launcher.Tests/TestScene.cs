using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using LauncherScene;
using UnityEngine;
using Xunit;

// The engine stand-in keeps one scene registry and one main thread, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Launcher.Tests
{
    /// <summary>
    /// The example's scene over a remote build and a launcher root in a folder of its own.
    /// </summary>
    internal sealed class TestScene : IDisposable
    {
        public const string GameScript = "#!/bin/sh\nwhile true; do sleep 1; done\n";
        private static readonly Lazy<string> SharedAuthUrl = new Lazy<string>(StartAuthServer);
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "launcher-tests-" + Guid.NewGuid().ToString("N"));
        private readonly TextWriter _console = Console.Out;
        private readonly StringWriter _output = new StringWriter();
        private readonly TextWriter _capture;
        private string _authUrl;

        public TestScene()
        {
            WriteRemote("1.0.0", "data 1.0.0");
            _capture = TextWriter.Synchronized(_output);
            Console.SetOut(_capture);
        }

        public static string AuthUrl => SharedAuthUrl.Value;
        public string Remote => Path.Combine(_folder, "remote");
        public string Root => Path.Combine(_folder, "root");
        public string Install => Path.Combine(Root, "Game");
        public LauncherScene.LauncherScene Scene { get; private set; }

        /// <summary>A remote build holding the game script and data.bin with the given content.</summary>
        public void WriteRemote(string version, string data)
        {
            Directory.CreateDirectory(Path.Combine(Remote, "build"));
            File.WriteAllText(Path.Combine(Remote, "version.txt"), version);
            File.WriteAllText(Path.Combine(Remote, "build", "data.bin"), data);
            File.WriteAllText(Path.Combine(Remote, "build", "game.sh"), GameScript);
            if (!OperatingSystem.IsWindows())
            {
                File.SetUnixFileMode(Path.Combine(Remote, "build", "game.sh"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            }
        }

        /// <summary>Starts the example's scene, on the sign-in page, with a sign-in service that refuses connections by default.</summary>
        public TestScene Load(string authUrl = null)
        {
            _authUrl = authUrl ?? _authUrl ?? ClosedPortUrl();
            var settings = new LauncherSceneSettings { AuthUrl = _authUrl, RemotePath = Remote, LauncherRootPath = Root, PollingIntervalSeconds = 0.05f };
            Scene = EngineLoop.Run(() => LauncherScene.LauncherScene.Load(settings));
            return this;
        }

        /// <summary>A new start over the same folders.</summary>
        public TestScene Reload()
        {
            Unload();
            return Load();
        }

        /// <summary>Goes on from the sign-in page as a signed-in player would, through Enter to Main.</summary>
        public TestScene OpenMain()
        {
            EngineLoop.Run(() => Scene.Router.OpenPageAsync("Enter"));
            Until(() => Scene.View("Main").activeSelf && Scene.Text("PlayButton") != string.Empty);
            return this;
        }

        public void Click(string buttonName)
        {
            Assert.True(EngineLoop.Run(() => Scene.Click(buttonName)), "Not clickable: " + buttonName);
        }

        public string Text(string name)
        {
            return EngineLoop.Run(() => Scene.Text(name));
        }

        public void Until(Func<bool> condition)
        {
            Stopwatch stopwatch = Stopwatch.StartNew();
            while (!EngineLoop.Run(condition))
            {
                Assert.True(stopwatch.Elapsed < TimeSpan.FromSeconds(15), "Timed out on:\n" + EngineLoop.Run(Scene.Render));
                Thread.Sleep(20);
            }
        }

        public void UntilPlayButton(string label)
        {
            Until(() => Scene.Text("PlayButton") == label);
        }

        /// <summary>The screen each time the launcher's log or progress text changes, from now on.</summary>
        public List<string> RecordScreens()
        {
            var screens = new List<string>();
            EngineLoop.Run(() =>
            {
                Scene.Launcher.Data.OnLogChanged += _ => screens.Add(Scene.Render());
                Scene.Launcher.Data.OnUpdateProgress += _ => screens.Add(Scene.Render());
            });
            return screens;
        }

        /// <summary>Installs the remote build through the install popup.</summary>
        public void InstallFromPlay()
        {
            Click("PlayButton");
            Click("InstallButton");
            UntilPlayButton("Play");
        }

        /// <summary>Opens the login page that the launcher printed, as the player's browser would.</summary>
        public void ApproveLogin(string nickname)
        {
            string url = null;
            Until(() => (url = LastOpenedUrl()) != null);
            using var client = new HttpClient();
            client.GetStringAsync(url + "&nickname=" + nickname).GetAwaiter().GetResult();
        }

        public string LastOpenedUrl()
        {
            lock (_capture)
            {
                return Regex.Matches(_output.ToString(), @"\[Application\.OpenURL\] (\S+)").Select(match => match.Groups[1].Value).LastOrDefault();
            }
        }

        public void Dispose()
        {
            Unload();
            Console.SetOut(_console);
            Directory.Delete(_folder, true);
        }

        private void Unload()
        {
            EngineLoop.Run(() =>
            {
                if (Scene.Launcher.IsGameRunning())
                {
                    _ = Scene.Launcher.TryStopGameAsync(CancellationToken.None);
                }

                UnityEngine.Object.Destroy(Scene.Root);
            });
        }

        private static string ClosedPortUrl()
        {
            var listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return "http://127.0.0.1:" + port;
        }

        private static string StartAuthServer()
        {
            var app = AuthServer.AuthServer.Create("http://127.0.0.1:0");
            app.StartAsync().GetAwaiter().GetResult();
            return app.Urls.First();
        }
    }
}
