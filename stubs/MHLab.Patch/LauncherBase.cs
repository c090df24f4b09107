// Replacement for the patcher library's launcher, not the library itself: written from the
// launcher project's calls, doing the work on this machine's disk. The remote is a folder holding
// version.txt and the build's files under build/; the game installs under the launcher root (or a
// custom path kept there) and a marker file in the install folder holds the installed version.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using MHLab.Patch.Core.Utilities;
using UnityEngine;

namespace MHLab.Patch.Launcher.Scripts
{
    public abstract class LauncherBase : MonoBehaviour
    {
        private const string RemoteVersionFileName = "version.txt";
        private const string RemoteBuildFolderName = "build";
        private const string InstalledVersionFileName = ".installed_version";
        private const string CustomInstallPathFileName = "install_path.txt";
        private const string DefaultInstallFolderName = "Game";
        private const int ChunkSize = 81920;

        [SerializeField] private string _remotePath;
        [SerializeField] private string _launcherRootPath;

        public LauncherData Data = new LauncherData();

        private CancellationTokenSource _operationCts;
        private bool _isValidating;

        public bool IsUpdating { get; private set; }

        public event Action OnUpdateRequired;
        public event Action OnUpdateCompleted;
        public event Action OnUpdateCancelRequested;
        public event Action OnUpdateCanceled;
        public event Action<Exception> OnUpdateFailed;
        public event Action<string> OnUpdatePrecheckFailed;
        public event Action OnValidationStarted;
        public event Action<int, int, string> OnValidationProgress;
        public event Action<bool, int> OnValidationCompleted;
        public event Action OnValidationCancelRequested;
        public event Action OnValidationCanceled;
        public event Action<Exception> OnValidationFailed;
        public event Action<string, string> OnInstallPathsChanged;

        private string RemoteBuildPath => Path.Combine(_remotePath, RemoteBuildFolderName);
        private string InstalledVersionPath => Path.Combine(GetGameInstallPath(), InstalledVersionFileName);
        private string CustomInstallPathFile => Path.Combine(GetLauncherRootPath(), CustomInstallPathFileName);

        public abstract void RequestStartApp();

        protected abstract bool IsAppRunning();

        /// <summary>True when nothing is installed or the installed version differs from the remote one.</summary>
        public async Task<bool> CheckForUpdatesAsync()
        {
            string remoteVersion = (await File.ReadAllTextAsync(Path.Combine(_remotePath, RemoteVersionFileName))).Trim();
            long buildSize = await Task.Run(() => ListRemoteFiles().Sum(file => new FileInfo(Path.Combine(RemoteBuildPath, file)).Length));
            string installedVersion = HasInstalledGameFiles() ? File.ReadAllText(InstalledVersionPath).Trim() : null;
            Data.CurrentBuildVersionText = installedVersion ?? remoteVersion;
            Data.CurrentBuildSizeText = FormatUtility.FormatSizeDecimalCompact(buildSize);
            return installedVersion != remoteVersion;
        }

        /// <summary>Starts installing or updating the files that are missing or differ.</summary>
        public void OnStart()
        {
            if (_operationCts != null)
            {
                return;
            }

            string precheckError = RunPrecheck();
            if (precheckError != null)
            {
                OnUpdatePrecheckFailed?.Invoke(precheckError);
                return;
            }

            _ = RunOperationAsync(false);
        }

        public void CancelUpdate()
        {
            OnUpdateCancelRequested?.Invoke();
            CancelOperation(OnUpdateCanceled);
        }

        /// <summary>Checks every file against the remote, then repairs those that are missing or differ.</summary>
        /// <param name="isUserRequest">Both values run the same full check and repair.</param>
        public Task<bool> FullValidateAndRepairAsync(bool isUserRequest)
        {
            return _operationCts != null ? Task.FromResult(false) : RunOperationAsync(true);
        }

        public void CancelValidation()
        {
            OnValidationCancelRequested?.Invoke();
            CancelOperation(OnValidationCanceled);
        }

        public bool HasInstalledGameFiles()
        {
            return File.Exists(InstalledVersionPath);
        }

        public bool HasCustomGameInstallPathConfigured()
        {
            return ReadCustomInstallPath() != null;
        }

        public bool TrySetCustomGameInstallPath(string gameInstallPath)
        {
            if (string.IsNullOrWhiteSpace(gameInstallPath) || File.Exists(gameInstallPath))
            {
                return false;
            }

            Directory.CreateDirectory(GetLauncherRootPath());
            File.WriteAllText(CustomInstallPathFile, Path.GetFullPath(gameInstallPath));
            OnInstallPathsChanged?.Invoke(GetLauncherRootPath(), GetGameInstallPath());
            return true;
        }

        public bool TryUninstallGameInstall(out string errorMessage)
        {
            errorMessage = IsAppRunning() ? "The game is running. Exit it first."
                : _operationCts != null ? "An update is in progress."
                : string.Empty;
            if (errorMessage.Length > 0)
            {
                return false;
            }

            try
            {
                if (Directory.Exists(GetGameInstallPath()))
                {
                    Directory.Delete(GetGameInstallPath(), true);
                }
            }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
            {
                errorMessage = exception.Message;
                return false;
            }

            OnInstallPathsChanged?.Invoke(GetLauncherRootPath(), GetGameInstallPath());
            return true;
        }

        public string GetLauncherRootPath()
        {
            return Path.GetFullPath(_launcherRootPath);
        }

        /// <summary>The launcher root with the home folder shown as "~".</summary>
        public string GetLauncherDisplayPath()
        {
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            string root = GetLauncherRootPath();
            return home.Length > 1 && root.StartsWith(home, StringComparison.Ordinal) ? "~" + root.Substring(home.Length) : root;
        }

        public string GetGameInstallPath()
        {
            return ReadCustomInstallPath() ?? Path.Combine(GetLauncherRootPath(), DefaultInstallFolderName);
        }

        public string GetInstallIntegrityStatusText()
        {
            if (!HasInstalledGameFiles())
            {
                return "Integrity status: not installed";
            }

            try
            {
                string installPath = GetGameInstallPath();
                int damaged = ListRemoteFiles().Count(file => !IsFileIntact(installPath, file));
                return damaged == 0 ? "Integrity status: OK" : $"Integrity status: {damaged} file(s) missing or changed";
            }
            catch (IOException exception)
            {
                return "Integrity status: unknown (" + exception.Message + ")";
            }
        }

        /// <summary>The remote must be readable and the install folder writable; null when both are.</summary>
        private string RunPrecheck()
        {
            if (!File.Exists(Path.Combine(_remotePath, RemoteVersionFileName)) || !Directory.Exists(RemoteBuildPath))
            {
                return "The update server cannot be reached: " + _remotePath;
            }

            try
            {
                string probe = Path.Combine(GetGameInstallPath(), ".write_test");
                Directory.CreateDirectory(GetGameInstallPath());
                File.WriteAllText(probe, string.Empty);
                File.Delete(probe);
                return null;
            }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
            {
                return "The install folder is not writable: " + exception.Message;
            }
        }

        private async Task<bool> RunOperationAsync(bool validate)
        {
            var cts = new CancellationTokenSource();
            _operationCts = cts;
            _isValidating = validate;
            try
            {
                List<string> files;
                string verb;
                if (validate)
                {
                    OnValidationStarted?.Invoke();
                    files = await FindDamagedFilesAsync(cts.Token);
                    _isValidating = false;
                    if (files.Count == 0)
                    {
                        CompleteInstall();
                        OnValidationCompleted?.Invoke(true, 0);
                        return true;
                    }

                    OnValidationCompleted?.Invoke(false, files.Count);
                    verb = "Repairing";
                }
                else
                {
                    OnUpdateRequired?.Invoke();
                    string installPath = GetGameInstallPath();
                    files = await Task.Run(() => ListRemoteFiles().Where(file => !IsFileIntact(installPath, file)).ToList(), cts.Token);
                    verb = "Downloading";
                }

                IsUpdating = true;
                await CopyFilesAsync(files, verb, cts.Token);
                CompleteInstall();
                OnUpdateCompleted?.Invoke();
                return true;
            }
            catch (Exception exception)
            {
                bool wasValidating = _isValidating;
                EndOperation();
                if (exception is OperationCanceledException && cts.IsCancellationRequested)
                {
                    (wasValidating ? OnValidationCanceled : OnUpdateCanceled)?.Invoke();
                }
                else
                {
                    (wasValidating ? OnValidationFailed : OnUpdateFailed)?.Invoke(exception);
                }

                return false;
            }
            finally
            {
                cts.Dispose();
            }
        }

        private async Task<List<string>> FindDamagedFilesAsync(CancellationToken cancellationToken)
        {
            List<string> files = await Task.Run(ListRemoteFiles, cancellationToken);
            string installPath = GetGameInstallPath();
            var damaged = new List<string>();
            for (int i = 0; i < files.Count; i++)
            {
                Data.CurrentLogText = "Verifying " + files[i];
                OnValidationProgress?.Invoke(i + 1, files.Count, files[i]);
                string file = files[i];
                if (!await Task.Run(() => IsFileIntact(installPath, file), cancellationToken))
                {
                    damaged.Add(file);
                }
            }

            return damaged;
        }

        private async Task CopyFilesAsync(List<string> files, string verb, CancellationToken cancellationToken)
        {
            long total = files.Sum(file => new FileInfo(Path.Combine(RemoteBuildPath, file)).Length);
            long copied = 0;
            Stopwatch stopwatch = Stopwatch.StartNew();
            Data.CurrentUpdateTotalBytes = total;
            Data.CurrentUpdateDownloadedBytes = 0;
            var buffer = new byte[ChunkSize];
            string installPath = GetGameInstallPath();
            foreach (string file in files)
            {
                Data.CurrentLogText = verb + " " + file;
                string source = Path.Combine(RemoteBuildPath, file);
                string target = Path.Combine(installPath, file);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                using (var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read, ChunkSize, true))
                using (var output = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None, ChunkSize, true))
                {
                    int read;
                    while ((read = await input.ReadAsync(buffer, 0, buffer.Length, cancellationToken)) > 0)
                    {
                        await output.WriteAsync(buffer, 0, read, cancellationToken);
                        copied += read;
                        ReportCopyProgress(copied, total, stopwatch.Elapsed.TotalSeconds);
                    }
                }

                if (!OperatingSystem.IsWindows())
                {
                    File.SetUnixFileMode(target, File.GetUnixFileMode(source));
                }
            }

            ReportCopyProgress(total, total, stopwatch.Elapsed.TotalSeconds);
        }

        private void ReportCopyProgress(long copied, long total, double seconds)
        {
            Data.CurrentUpdateDownloadedBytes = copied;
            Data.CurrentUpdateProgressValue = total > 0 ? (float)copied / total : 1f;
            Data.CurrentUpdateProgressText = (int)(Data.CurrentUpdateProgressValue * 100) + "%";
            Data.CurrentSizeProgressText = FormatUtility.FormatSizeDecimalCompact(copied) + "/" + FormatUtility.FormatSizeDecimalCompact(total);
            Data.CurrentDownloadSpeedText = FormatUtility.FormatSizeDecimalCompact((long)(copied / Math.Max(seconds, 0.001))) + "/s";
        }

        /// <summary>Records the remote version as installed; the install then matches the remote.</summary>
        private void CompleteInstall()
        {
            string version = File.ReadAllText(Path.Combine(_remotePath, RemoteVersionFileName)).Trim();
            File.WriteAllText(InstalledVersionPath, version);
            EndOperation();
            Data.IsUpdateAvailable = false;
            Data.UpdateCheckSucceeded = true;
            Data.CurrentBuildVersionText = version;
        }

        private void EndOperation()
        {
            IsUpdating = false;
            _isValidating = false;
            _operationCts = null;
        }

        /// <summary>Stops the running operation; with none running, the canceled event follows at once.</summary>
        private void CancelOperation(Action canceled)
        {
            if (_operationCts == null)
            {
                canceled?.Invoke();
                return;
            }

            _operationCts.Cancel();
        }

        private List<string> ListRemoteFiles()
        {
            return Directory.EnumerateFiles(RemoteBuildPath, "*", SearchOption.AllDirectories)
                .Select(file => Path.GetRelativePath(RemoteBuildPath, file))
                .OrderBy(file => file, StringComparer.Ordinal)
                .ToList();
        }

        /// <summary>The custom install path kept under the launcher root, or null when none is set.</summary>
        private string ReadCustomInstallPath()
        {
            string customPath = File.Exists(CustomInstallPathFile) ? File.ReadAllText(CustomInstallPathFile).Trim() : string.Empty;
            return customPath.Length > 0 ? customPath : null;
        }

        private bool IsFileIntact(string installPath, string file)
        {
            var remote = new FileInfo(Path.Combine(RemoteBuildPath, file));
            var installed = new FileInfo(Path.Combine(installPath, file));
            return installed.Exists && installed.Length == remote.Length && HashFile(installed).SequenceEqual(HashFile(remote));
        }

        private static byte[] HashFile(FileInfo file)
        {
            using FileStream stream = file.OpenRead();
            return SHA256.HashData(stream);
        }
    }
}
