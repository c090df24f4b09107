/*
 * When enabled, the page checks for updates through the launcher, stores the result and whether
 * the check succeeded on the launcher's Data, then asks the router to open the configured next
 * page. Launcher or router references left unset are looked up in the scene, and a flag makes
 * calls that arrive during a running transition return at once.
 */
using Cysharp.Threading.Tasks;
using MHLab.Patch.Launcher.Scripts;
using UnityEngine;

namespace Launcher.UI
{
    public class UiPageEnter : UiPage
    {
        [SerializeField] private string  _nextViewId;
        [SerializeField] private UiRouter _router;
        [SerializeField] private LauncherBase _launcher;

        /// <summary>
        /// Held for the whole check-and-open sequence and cleared in finally, so a failed page open
        /// still allows a later call.
        /// </summary>
        private bool _isTransitionInProgress;

        private async void OnEnable()
        {
            await OpenNextPageAsync();
        }

        public async UniTask OpenNextPageAsync()
        {
            if (_isTransitionInProgress)
            {
                return;
            }

            _isTransitionInProgress = true;

            if (_launcher == null)
            {
                _launcher = FindObjectOfType<LauncherBase>();
            }

            if (_router == null)
            {
                _router = FindObjectOfType<UiRouter>();
            }

            try
            {
                if (_launcher != null)
                {
                    try
                    {
                        var available = await _launcher.CheckForUpdatesAsync();
                        _launcher.Data.IsUpdateAvailable = available;
                        _launcher.Data.UpdateCheckSucceeded = true;
                    }
                    catch (System.Exception)
                    {
                        // Any exception from the check counts as no update, with the failure flag
                        // set, so navigation still proceeds.
                        _launcher.Data.IsUpdateAvailable = false;
                        _launcher.Data.UpdateCheckSucceeded = false;
                    }
                }

                // A blank or missing id skips navigation without error.
                if (_router != null && !string.IsNullOrWhiteSpace(_nextViewId))
                {
                    await _router.OpenPageAsync(_nextViewId);
                }
            }
            finally
            {
                _isTransitionInProgress = false;
            }
        }
    }
}
