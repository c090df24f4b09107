/*
 * Exposes launcher update, validation and install state to UI presenters through one interface,
 * and implements it by wrapping a LauncherBase supplied at construction. Lifecycle events for
 * update, validation and install paths are attached to the launcher itself, while the seven text
 * and value change events are attached to the launcher's Data object, which is read anew on each
 * add and remove. Each Current* property has a matching change event, so a presenter can read the
 * current value once and then follow the event. With no launcher or no Data, reads fall back to
 * fixed defaults, commands do nothing, path getters return null and async work completes with
 * false.
 */
using System;
using Cysharp.Threading.Tasks;
using MHLab.Patch.Launcher.Scripts;
using UnityEngine;

namespace Launcher.UI.Architecture
{
    /// <summary>
    /// Launcher integration point for UI Toolkit.
    /// Page presenters must not query launcher runtime totals directly.
    /// </summary>
    public interface ILauncherUiFacade
    {
        /// <summary>
        /// The adapter reads this straight from LauncherBase, not from its Data object.
        /// </summary>
        bool IsUpdating { get; }
        bool IsUpdateAvailable { get; }
        bool UpdateCheckSucceeded { get; }
        /// <summary>
        /// The interface does not fix the format; the adapter returns "0%" when no value is
        /// available.
        /// </summary>
        string CurrentUpdateProgressText { get; }
        float CurrentUpdateProgressValue { get; }
        /// <summary>
        /// Raw byte counts alongside the formatted texts; the adapter reports 0 for both when
        /// launcher data is missing.
        /// </summary>
        long CurrentUpdateDownloadedBytes { get; }
        long CurrentUpdateTotalBytes { get; }
        string CurrentBuildSizeText { get; }
        string CurrentBuildVersionText { get; }
        string CurrentSizeProgressText { get; }
        string CurrentDownloadSpeedText { get; }
        string CurrentLogText { get; }

        /// <summary>
        /// OnUpdateFailed and OnValidationFailed carry the exception, while OnUpdatePrecheckFailed
        /// carries a message string.
        /// </summary>
        event Action OnUpdateRequired;
        event Action OnUpdateCompleted;
        event Action OnUpdateCancelRequested;
        event Action OnUpdateCanceled;
        event Action<Exception> OnUpdateFailed;
        event Action<string> OnUpdatePrecheckFailed;
        event Action OnValidationStarted;
        /// <summary>
        /// Argument meanings are defined by the launcher that raises the event; the adapter only
        /// forwards subscriptions.
        /// </summary>
        event Action<int, int, string> OnValidationProgress;
        event Action<bool, int> OnValidationCompleted;
        event Action OnValidationCancelRequested;
        event Action OnValidationCanceled;
        event Action<Exception> OnValidationFailed;
        /// <summary>
        /// Two-string payload forwarded from the launcher; the facade gives the strings no meaning
        /// of its own.
        /// </summary>
        event Action<string, string> OnInstallPathsChanged;

        /// <summary>
        /// Change events paired with the Current* properties above; in the adapter they map onto
        /// Data events whose names differ, such as OnUpdateProgressTextChanged onto
        /// Data.OnUpdateProgress.
        /// </summary>
        event Action<string> OnUpdateProgressTextChanged;
        event Action<float> OnUpdateProgressValueChanged;
        event Action<string> OnBuildSizeTextChanged;
        event Action<string> OnBuildVersionTextChanged;
        event Action<string> OnSizeProgressTextChanged;
        event Action<string> OnDownloadSpeedTextChanged;
        event Action<string> OnLogTextChanged;

        /// <summary>
        /// Commands and queries that the adapter forwards one to one, each guarded against a
        /// missing launcher.
        /// </summary>
        bool HasInstalledGameFiles();
        bool HasCustomGameInstallPathConfigured();
        bool TrySetCustomGameInstallPath(string gameInstallPath);
        /// <summary>
        /// The adapter sets errorMessage itself only when no launcher is assigned; otherwise the
        /// launcher fills it.
        /// </summary>
        bool TryUninstallGameInstall(out string errorMessage);
        string GetLauncherRootPath();
        string GetLauncherDisplayPath();
        string GetGameInstallPath();
        string GetInstallIntegrityStatusText();
        void RequestStartApp();
        void StartUpdate();
        void CancelUpdate();
        void CancelValidation();
        /// <summary>
        /// Completes with false when the adapter has no launcher to run validation on.
        /// </summary>
        UniTask<bool> FullValidateAndRepairAsync();
    }

    /// <summary>
    /// Stateless apart from the launcher reference, so several instances over the same launcher
    /// behave identically.
    /// </summary>
    public sealed class LauncherBaseUiFacade : ILauncherUiFacade
    {
        /// <summary>
        /// May be null; every member checks it before use because it cannot be assigned later.
        /// </summary>
        private readonly LauncherBase _launcher;

        public LauncherBaseUiFacade(LauncherBase launcher)
        {
            _launcher = launcher;
        }

        public bool IsUpdating => _launcher != null && _launcher.IsUpdating;
        /// <summary>
        /// Needs both the launcher and its Data, so false also covers a missing launcher or missing
        /// Data, not only a build with no pending update.
        /// </summary>
        public bool IsUpdateAvailable => _launcher != null && _launcher.Data != null && _launcher.Data.IsUpdateAvailable;
        public bool UpdateCheckSucceeded => _launcher != null && _launcher.Data != null && _launcher.Data.UpdateCheckSucceeded;
        /// <summary>
        /// The ?? default applies whether the launcher, its Data or the text itself is null; for
        /// example, a Data object whose progress text is null still yields "0%".
        /// </summary>
        public string CurrentUpdateProgressText => _launcher?.Data?.CurrentUpdateProgressText ?? "0%";
        /// <summary>
        /// The null-conditional chain yields a nullable float, which ?? turns into 0f when any link
        /// is missing.
        /// </summary>
        public float CurrentUpdateProgressValue => _launcher?.Data?.CurrentUpdateProgressValue ?? 0f;
        public long CurrentUpdateDownloadedBytes => _launcher?.Data?.CurrentUpdateDownloadedBytes ?? 0;
        public long CurrentUpdateTotalBytes => _launcher?.Data?.CurrentUpdateTotalBytes ?? 0;
        /// <summary>
        /// Size and speed texts each have their own placeholder: "0B", "0B/0B" and "0B/s".
        /// </summary>
        public string CurrentBuildSizeText => _launcher?.Data?.CurrentBuildSizeText ?? "0B";
        public string CurrentBuildVersionText => _launcher?.Data?.CurrentBuildVersionText ?? string.Empty;
        public string CurrentSizeProgressText => _launcher?.Data?.CurrentSizeProgressText ?? "0B/0B";
        public string CurrentDownloadSpeedText => _launcher?.Data?.CurrentDownloadSpeedText ?? "0B/s";
        public string CurrentLogText => _launcher?.Data?.CurrentLogText ?? string.Empty;

        /// <summary>
        /// Lifecycle events are forwarded to the launcher object itself; a subscription made while
        /// the launcher is null is discarded, and removal then does nothing.
        /// </summary>
        public event Action OnUpdateRequired
        {
            add
            {
                if (_launcher != null)
                {
                    _launcher.OnUpdateRequired += value;
                }
            }
            remove
            {
                if (_launcher != null)
                {
                    _launcher.OnUpdateRequired -= value;
                }
            }
        }

        public event Action OnUpdateCompleted
        {
            add
            {
                if (_launcher != null)
                {
                    _launcher.OnUpdateCompleted += value;
                }
            }
            remove
            {
                if (_launcher != null)
                {
                    _launcher.OnUpdateCompleted -= value;
                }
            }
        }

        public event Action OnUpdateCancelRequested
        {
            add
            {
                if (_launcher != null)
                {
                    _launcher.OnUpdateCancelRequested += value;
                }
            }
            remove
            {
                if (_launcher != null)
                {
                    _launcher.OnUpdateCancelRequested -= value;
                }
            }
        }

        public event Action OnUpdateCanceled
        {
            add
            {
                if (_launcher != null)
                {
                    _launcher.OnUpdateCanceled += value;
                }
            }
            remove
            {
                if (_launcher != null)
                {
                    _launcher.OnUpdateCanceled -= value;
                }
            }
        }

        public event Action<Exception> OnUpdateFailed
        {
            add
            {
                if (_launcher != null)
                {
                    _launcher.OnUpdateFailed += value;
                }
            }
            remove
            {
                if (_launcher != null)
                {
                    _launcher.OnUpdateFailed -= value;
                }
            }
        }

        public event Action<string> OnUpdatePrecheckFailed
        {
            add
            {
                if (_launcher != null)
                {
                    _launcher.OnUpdatePrecheckFailed += value;
                }
            }
            remove
            {
                if (_launcher != null)
                {
                    _launcher.OnUpdatePrecheckFailed -= value;
                }
            }
        }

        public event Action OnValidationStarted
        {
            add
            {
                if (_launcher != null)
                {
                    _launcher.OnValidationStarted += value;
                }
            }
            remove
            {
                if (_launcher != null)
                {
                    _launcher.OnValidationStarted -= value;
                }
            }
        }

        /// <summary>
        /// Three-argument progress event passed through unchanged; the facade does not inspect or
        /// reformat the values.
        /// </summary>
        public event Action<int, int, string> OnValidationProgress
        {
            add
            {
                if (_launcher != null)
                {
                    _launcher.OnValidationProgress += value;
                }
            }
            remove
            {
                if (_launcher != null)
                {
                    _launcher.OnValidationProgress -= value;
                }
            }
        }

        public event Action<bool, int> OnValidationCompleted
        {
            add
            {
                if (_launcher != null)
                {
                    _launcher.OnValidationCompleted += value;
                }
            }
            remove
            {
                if (_launcher != null)
                {
                    _launcher.OnValidationCompleted -= value;
                }
            }
        }

        public event Action OnValidationCancelRequested
        {
            add
            {
                if (_launcher != null)
                {
                    _launcher.OnValidationCancelRequested += value;
                }
            }
            remove
            {
                if (_launcher != null)
                {
                    _launcher.OnValidationCancelRequested -= value;
                }
            }
        }

        public event Action OnValidationCanceled
        {
            add
            {
                if (_launcher != null)
                {
                    _launcher.OnValidationCanceled += value;
                }
            }
            remove
            {
                if (_launcher != null)
                {
                    _launcher.OnValidationCanceled -= value;
                }
            }
        }

        public event Action<Exception> OnValidationFailed
        {
            add
            {
                if (_launcher != null)
                {
                    _launcher.OnValidationFailed += value;
                }
            }
            remove
            {
                if (_launcher != null)
                {
                    _launcher.OnValidationFailed -= value;
                }
            }
        }

        public event Action<string, string> OnInstallPathsChanged
        {
            add
            {
                if (_launcher != null)
                {
                    _launcher.OnInstallPathsChanged += value;
                }
            }
            remove
            {
                if (_launcher != null)
                {
                    _launcher.OnInstallPathsChanged -= value;
                }
            }
        }

        /// <summary>
        /// These accessors read Data at the moment of each add and remove, so a handler is detached
        /// only from the Data instance current at removal time, and a subscription made while Data
        /// is null is discarded.
        /// </summary>
        public event Action<string> OnUpdateProgressTextChanged
        {
            add
            {
                if (_launcher?.Data != null)
                {
                    // The facade name differs from the Data event name; progress text comes from
                    // Data.OnUpdateProgress.
                    _launcher.Data.OnUpdateProgress += value;
                }
            }
            remove
            {
                if (_launcher?.Data != null)
                {
                    _launcher.Data.OnUpdateProgress -= value;
                }
            }
        }

        public event Action<float> OnUpdateProgressValueChanged
        {
            add
            {
                if (_launcher?.Data != null)
                {
                    _launcher.Data.OnUpdateProgressValueChanged += value;
                }
            }
            remove
            {
                if (_launcher?.Data != null)
                {
                    _launcher.Data.OnUpdateProgressValueChanged -= value;
                }
            }
        }

        public event Action<string> OnBuildSizeTextChanged
        {
            add
            {
                if (_launcher?.Data != null)
                {
                    // Build size text comes from Data.OnBuildSizeChanged.
                    _launcher.Data.OnBuildSizeChanged += value;
                }
            }
            remove
            {
                if (_launcher?.Data != null)
                {
                    _launcher.Data.OnBuildSizeChanged -= value;
                }
            }
        }

        public event Action<string> OnBuildVersionTextChanged
        {
            add
            {
                if (_launcher?.Data != null)
                {
                    // Build version text comes from Data.OnBuildVersionChanged.
                    _launcher.Data.OnBuildVersionChanged += value;
                }
            }
            remove
            {
                if (_launcher?.Data != null)
                {
                    _launcher.Data.OnBuildVersionChanged -= value;
                }
            }
        }

        public event Action<string> OnSizeProgressTextChanged
        {
            add
            {
                if (_launcher?.Data != null)
                {
                    // Size progress text comes from Data.OnSizeProgressChanged.
                    _launcher.Data.OnSizeProgressChanged += value;
                }
            }
            remove
            {
                if (_launcher?.Data != null)
                {
                    _launcher.Data.OnSizeProgressChanged -= value;
                }
            }
        }

        public event Action<string> OnDownloadSpeedTextChanged
        {
            add
            {
                if (_launcher?.Data != null)
                {
                    // Download speed text comes from Data.OnDownloadSpeedChanged.
                    _launcher.Data.OnDownloadSpeedChanged += value;
                }
            }
            remove
            {
                if (_launcher?.Data != null)
                {
                    _launcher.Data.OnDownloadSpeedChanged -= value;
                }
            }
        }

        public event Action<string> OnLogTextChanged
        {
            add
            {
                if (_launcher?.Data != null)
                {
                    // Log text comes from Data.OnLogChanged.
                    _launcher.Data.OnLogChanged += value;
                }
            }
            remove
            {
                if (_launcher?.Data != null)
                {
                    _launcher.Data.OnLogChanged -= value;
                }
            }
        }

        public bool HasInstalledGameFiles()
        {
            // Short-circuits to false without a launcher, so the UI treats that case as having no
            // installed files.
            return _launcher != null && _launcher.HasInstalledGameFiles();
        }

        public bool HasCustomGameInstallPathConfigured()
        {
            return _launcher != null && _launcher.HasCustomGameInstallPathConfigured();
        }

        public bool TrySetCustomGameInstallPath(string gameInstallPath)
        {
            // The path is passed to the launcher as given; without a launcher the result is false
            // and nothing is stored.
            return _launcher != null && _launcher.TrySetCustomGameInstallPath(gameInstallPath);
        }

        public bool TryUninstallGameInstall(out string errorMessage)
        {
            if (_launcher == null)
            {
                // The out parameter must be assigned on every return, so this path supplies its
                // own message.
                errorMessage = "Launcher is not assigned.";
                return false;
            }

            return _launcher.TryUninstallGameInstall(out errorMessage);
        }

        public string GetLauncherRootPath()
        {
            // Returns null, not an empty string, when no launcher is assigned; callers must handle
            // null before using the result as a path.
            return _launcher?.GetLauncherRootPath();
        }

        public string GetLauncherDisplayPath()
        {
            return _launcher?.GetLauncherDisplayPath();
        }

        public string GetGameInstallPath()
        {
            return _launcher?.GetGameInstallPath();
        }

        public string GetInstallIntegrityStatusText()
        {
            if (_launcher == null)
            {
                // Fixed fallback text, so the integrity label always has something to show.
                return "Integrity status: unknown";
            }

            return _launcher.GetInstallIntegrityStatusText();
        }

        public void RequestStartApp()
        {
            // Launching the game is fire-and-forget from the facade's side; nothing is returned to
            // report success.
            _launcher?.RequestStartApp();
        }

        public void StartUpdate()
        {
            // Starting an update maps onto the launcher's OnStart entry point rather than a method
            // named for updating.
            _launcher?.OnStart();
        }

        public void CancelUpdate()
        {
            // Both cancel calls are silent no-ops without a launcher.
            _launcher?.CancelUpdate();
        }

        public void CancelValidation()
        {
            _launcher?.CancelValidation();
        }

        public UniTask<bool> FullValidateAndRepairAsync()
        {
            if (_launcher == null)
            {
                // FromResult returns an already completed task, so no validation events are raised
                // in this case.
                return UniTask.FromResult(false);
            }

            // Calls the launcher with its flag argument set to true and adapts the returned task
            // with AsUniTask so it fits the interface signature.
            return _launcher.FullValidateAndRepairAsync(true).AsUniTask();
        }
    }
}
