// Replacement for the patcher library's UI parts and utilities, not the library itself: the
// members the launcher project calls.
using System;
using System.Globalization;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;

namespace MHLab.Patch.Launcher.Scripts
{
    public class LauncherConfig : ScriptableObject
    {
        public string AppId;
    }
}

namespace MHLab.Patch.Launcher.Scripts.UI
{
    public class ProgressBar : MonoBehaviour
    {
        /// <summary>From 0 to 1.</summary>
        public float Progress { get; set; }
    }

    /// <summary>Asks before a first install; its install button confirms, then it closes.</summary>
    public class UIInstallGamePopup : MonoBehaviour
    {
        [SerializeField] private Button _installButton;

        public event Action OnInstallConfirmed;

        private void Awake()
        {
            if (_installButton != null)
            {
                _installButton.onClick.AddListener(ConfirmInstall);
            }
        }

        public UniTask OpenAsync()
        {
            gameObject.SetActive(true);
            return UniTask.CompletedTask;
        }

        private void ConfirmInstall()
        {
            OnInstallConfirmed?.Invoke();
            gameObject.SetActive(false);
        }
    }
}

namespace MHLab.Patch.Core.Utilities
{
    public static class FormatUtility
    {
        private static readonly string[] Units = { "B", "KB", "MB", "GB", "TB" };

        /// <summary>Decimal units with no space and at most one decimal: 380000000 gives "380MB".</summary>
        public static string FormatSizeDecimalCompact(long bytes)
        {
            double size = bytes;
            int unit = 0;
            while (Math.Abs(size) >= 1000 && unit < Units.Length - 1)
            {
                size /= 1000;
                unit++;
            }

            return size.ToString("0.#", CultureInfo.InvariantCulture) + Units[unit];
        }
    }
}
