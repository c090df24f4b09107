// Replacement for the patcher library's launcher component, not the library itself: starts the
// installed game as a process, follows it and stops it.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace MHLab.Patch.Launcher.Scripts
{
    public class Launcher : LauncherBase
    {
        /// <summary>The game's executable, relative to the install folder.</summary>
        [SerializeField] private string _gameExecutablePath;

        private Process _gameProcess;
        private bool _reportedGameRunning;

        public event Action<bool> OnGameProcessStateChanged;

        public override void RequestStartApp()
        {
            if (IsGameRunning())
            {
                return;
            }

            // The exit arrives on a pool thread; it is handed back to the main thread.
            SynchronizationContext context = SynchronizationContext.Current ?? new SynchronizationContext();
            _gameProcess = new Process
            {
                StartInfo = new ProcessStartInfo(Path.Combine(GetGameInstallPath(), _gameExecutablePath))
                {
                    WorkingDirectory = GetGameInstallPath(),
                    UseShellExecute = false
                },
                EnableRaisingEvents = true
            };
            _gameProcess.Exited += (_, _) => context.Post(_ => RefreshGameRunningState(), null);
            _gameProcess.Start();
            RefreshGameRunningState();
        }

        public bool IsGameRunning()
        {
            return _gameProcess != null && !_gameProcess.HasExited;
        }

        /// <summary>Raises OnGameProcessStateChanged when the state differs from the last one raised.</summary>
        public void RefreshGameRunningState()
        {
            bool isRunning = IsGameRunning();
            if (isRunning == _reportedGameRunning)
            {
                return;
            }

            _reportedGameRunning = isRunning;
            OnGameProcessStateChanged?.Invoke(isRunning);
        }

        /// <summary>Ends the game and waits for its exit; false when it was not running or the wait was canceled.</summary>
        public async Task<bool> TryStopGameAsync(CancellationToken cancellationToken)
        {
            if (!IsGameRunning())
            {
                return false;
            }

            try
            {
                // The kill runs off the main thread; a stop canceled before it starts leaves the game running.
                await Task.Run(() => _gameProcess.Kill(true), cancellationToken);
                await _gameProcess.WaitForExitAsync(cancellationToken);
                return true;
            }
            catch (Exception exception) when (exception is OperationCanceledException || exception is InvalidOperationException)
            {
                return false;
            }
        }

        protected override bool IsAppRunning()
        {
            return IsGameRunning();
        }
    }
}
