using UnityEngine;
using MHLab.Patch.Launcher.Scripts;

namespace Launcher.Auth
{
    /// <summary>
    /// Configuration for the login system.
    /// </summary>
    [CreateAssetMenu(fileName = "LoginConfig", menuName = "Launcher/Login Config")]
    public class LoginConfig : ScriptableObject
    {
        /// <summary>
        /// BaseUrl is joined directly before "/api/...". A trailing slash would produce a double
        /// slash, and an empty value leaves a host-less path.
        /// </summary>
        [Header("API Settings")]
        [Tooltip("Base URL for the authentication API (e.g., https://api.example.com)")]
        public string BaseUrl = "";
        
        [Tooltip("Reference to LauncherConfig to get AppId. If not set, will load from Resources.")]
        public LauncherConfig LauncherConfig;
        
        [Header("Polling Settings")]
        [Tooltip("Interval in seconds between login status checks")]
        public float PollingIntervalSeconds = 2f;
        
        [Tooltip("Maximum time in seconds to wait for login completion")]
        public float LoginTimeoutSeconds = 300f;

        [Header("Profile Sync")]
        [Tooltip("Optional URL template to fetch current player data. Supports placeholders: {uuid}, {app}")]
        public string PlayerDataUrlTemplate = "";

        /// <summary>
        /// Gets the AppId from LauncherConfig or Resources.
        /// </summary>
        public string AppId
        {
            // When no LauncherConfig is assigned, every read calls Resources.Load, and every URL
            // builder reads AppId. If the resource is missing, AppId is empty and the URLs end in
            // "app=".
            get
            {
                if (LauncherConfig != null)
                {
                    return LauncherConfig.AppId;
                }
                
                var config = Resources.Load<LauncherConfig>("LauncherConfig");
                return config != null ? config.AppId : string.Empty;
            }
        }
        
        /// <summary>
        /// Gets the validate session URL.
        /// </summary>
        public string ValidateSessionUrl()    
            => $"{BaseUrl}/api/me?app={AppId}";
        
        /// <summary>
        /// Gets the create login attempt URL.
        /// </summary>
        public string CreateLoginAttemptUrl => $"{BaseUrl}/api/create_login_attempt?app={AppId}";

        /// <summary>
        /// Gets the login attempt status URL.
        /// </summary>
        public string GetLoginAttemptStatusUrl(string attemptId)
            => $"{BaseUrl}/api/login_attempt_status?attempt={attemptId}&app={AppId}";
        
        /// <summary>
        /// Gets the claim login attempt URL.
        /// </summary>
        public string ClaimLoginAttemptUrl(string attemptId)
            => $"{BaseUrl}/api/claim_login_attempt?attempt={attemptId}&app={AppId}";
        
        /// <summary>
        /// Gets the logout URL.
        /// </summary>
        public string LogoutUrl()
            => $"{BaseUrl}/api/logout?app={AppId}";

        /// <summary>
        /// Gets the optional profile/player-data URL.
        /// Return empty string when not configured.
        /// </summary>
        public string GetPlayerDataUrl()
        {
            // A null or whitespace template yields an empty string, meaning no profile sync is
            // configured.
            if (string.IsNullOrWhiteSpace(PlayerDataUrlTemplate))
            {
                return string.Empty;
            }

            // Only {app} is replaced here, and {uuid} is left in place. A null AppId from
            // LauncherConfig becomes empty rather than throwing.
            return PlayerDataUrlTemplate.Replace("{app}", AppId ?? string.Empty);
        }
    }
}
