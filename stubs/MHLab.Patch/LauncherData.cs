// Replacement for the patcher library's launcher data, not the library itself: the values and
// events the launcher project reads, each event raised when its value changes.
using System;
using System.Collections.Generic;
using MHLab.Patch.Launcher.Scripts.UI;
using TMPro;
using UnityEngine;

namespace MHLab.Patch.Launcher.Scripts
{
    [Serializable]
    public class LauncherData
    {
        public TMP_Text SoftwareVersion;
        public ProgressBar ProgressBar;

        private string _currentUpdateProgressText;
        private float _currentUpdateProgressValue;
        private string _currentBuildSizeText;
        private string _currentBuildVersionText;
        private string _currentSizeProgressText;
        private string _currentDownloadSpeedText;
        private string _currentLogText;

        public event Action<string> OnUpdateProgress;
        public event Action<float> OnUpdateProgressValueChanged;
        public event Action<string> OnBuildSizeChanged;
        public event Action<string> OnBuildVersionChanged;
        public event Action<string> OnSizeProgressChanged;
        public event Action<string> OnDownloadSpeedChanged;
        public event Action<string> OnLogChanged;

        public bool IsUpdateAvailable { get; set; }
        public bool UpdateCheckSucceeded { get; set; }
        public long CurrentUpdateDownloadedBytes { get; set; }
        public long CurrentUpdateTotalBytes { get; set; }

        public string CurrentUpdateProgressText
        {
            get => _currentUpdateProgressText;
            set => Set(ref _currentUpdateProgressText, value, OnUpdateProgress);
        }

        public float CurrentUpdateProgressValue
        {
            get => _currentUpdateProgressValue;
            set => Set(ref _currentUpdateProgressValue, value, OnUpdateProgressValueChanged);
        }

        public string CurrentBuildSizeText
        {
            get => _currentBuildSizeText;
            set => Set(ref _currentBuildSizeText, value, OnBuildSizeChanged);
        }

        public string CurrentBuildVersionText
        {
            get => _currentBuildVersionText;
            set => Set(ref _currentBuildVersionText, value, OnBuildVersionChanged);
        }

        /// <summary>Downloaded of total, such as "120MB/500MB".</summary>
        public string CurrentSizeProgressText
        {
            get => _currentSizeProgressText;
            set => Set(ref _currentSizeProgressText, value, OnSizeProgressChanged);
        }

        /// <summary>Such as "3MB/s".</summary>
        public string CurrentDownloadSpeedText
        {
            get => _currentDownloadSpeedText;
            set => Set(ref _currentDownloadSpeedText, value, OnDownloadSpeedChanged);
        }

        public string CurrentLogText
        {
            get => _currentLogText;
            set => Set(ref _currentLogText, value, OnLogChanged);
        }

        private static void Set<T>(ref T field, T value, Action<T> changed)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return;
            }

            field = value;
            changed?.Invoke(value);
        }
    }
}
