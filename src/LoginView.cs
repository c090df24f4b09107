/*
 * Drives a three-panel login screen (logged out, login in progress, logged in) from a
 * LoginManager's state and events. Awake finds the manager, wires the three buttons and subscribes
 * to five manager events. OnEnable rebuilds the view from the manager's current flags, and
 * OnDestroy removes the subscriptions. Button clicks start login, cancel it or log out without
 * awaiting the result; the manager's events then switch the view to the matching panel. Each
 * serialized reference is null-checked, so a missing one only skips its own part of the update.
 */
using Cysharp.Threading.Tasks;
using Launcher.Auth;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Launcher.UI
{
    /// <summary>
    /// Displays and handles the login UI state.
    /// </summary>
    public class LoginView : MonoBehaviour
    {
        #region Inspector Fields

        [Header("Login Manager")]
        [SerializeField] private LoginManager _loginManager;

        [Header("Login State")]
        [SerializeField] private GameObject _loggedOutContainer;
        [SerializeField] private GameObject _loggedInContainer;
        [SerializeField] private GameObject _loginInProgressContainer;

        [Header("Logged Out UI")]
        [SerializeField] private Button _loginButton;
        [SerializeField] private TMP_Text _loginButtonText;

        [Header("Login In Progress UI")]
        [SerializeField] private Button _cancelLoginButton;
        [SerializeField] private TMP_Text _loginStatusText;

        [Header("Logged In UI")]
        [SerializeField] private TMP_Text _playerNameText;
        [SerializeField] private TMP_Text _playerIdText;
        [SerializeField] private Button _logoutButton;
        [SerializeField] private TMP_Text _logoutButtonText;

        /// <summary>
        /// Text written into the panels at each state change; _loginButtonLabel and
        /// _logoutButtonLabel overwrite whatever the button text held in the scene.
        /// </summary>
        [SerializeField] private string _loginButtonLabel = "Sign In with Google";
        [SerializeField] private string _waitingForLoginText = "Waiting for login...";
        [SerializeField] private string _loginFailedText = "Login failed. Please try again.";
        [SerializeField] private string _logoutButtonLabel = "Sign Out";

        #endregion

        private void Awake()
        {
            // The scene search runs only when the inspector slot is empty; if it finds nothing, no
            // events are subscribed and RefreshUI always shows the logged-out panel.
            if (_loginManager == null)
            {
                _loginManager = FindObjectOfType<LoginManager>();
            }

            SetupButtonListeners();
            // Subscribing in Awake rather than OnEnable keeps handlers attached while the object
            // is disabled, so events still update the hidden panels; OnEnable re-syncs from the
            // manager's flags regardless.
            SubscribeToLoginEvents();
        }

        private void OnEnable()
        {
            RefreshUI();
        }

        private void OnDestroy()
        {
            UnsubscribeFromLoginEvents();
        }

        #region UI Setup

        private void SetupButtonListeners()
        {
            if (_loginButton != null)
            {
                _loginButton.onClick.AddListener(OnLoginButtonClicked);
            }

            if (_cancelLoginButton != null)
            {
                _cancelLoginButton.onClick.AddListener(OnCancelLoginButtonClicked);
            }

            if (_logoutButton != null)
            {
                _logoutButton.onClick.AddListener(OnLogoutButtonClicked);
            }
        }

        private void SubscribeToLoginEvents()
        {
            if (_loginManager == null)
            {
                return;
            }

            _loginManager.OnLoginSuccess += OnLoginSuccess;
            _loginManager.OnLoginFailed += OnLoginFailed;
            _loginManager.OnLoginCanceled += OnLoginCanceled;
            _loginManager.OnLogoutSuccess += OnLogoutSuccess;
            _loginManager.OnLogoutFailed += OnLogoutFailed;
        }

        /// <summary>
        /// Removes exactly the five handlers added in SubscribeToLoginEvents, so the manager keeps
        /// no delegates that point at a destroyed view.
        /// </summary>
        private void UnsubscribeFromLoginEvents()
        {
            if (_loginManager == null)
            {
                return;
            }

            _loginManager.OnLoginSuccess -= OnLoginSuccess;
            _loginManager.OnLoginFailed -= OnLoginFailed;
            _loginManager.OnLoginCanceled -= OnLoginCanceled;
            _loginManager.OnLogoutSuccess -= OnLogoutSuccess;
            _loginManager.OnLogoutFailed -= OnLogoutFailed;
        }

        #endregion

        #region UI State

        private void RefreshUI()
        {
            if (_loginManager == null)
            {
                SetLoggedOutState();

                return;
            }

            // The in-progress flag is checked first, so if it and IsLoggedIn were both true the
            // in-progress panel would be shown.
            if (_loginManager.IsLoginInProgress)
            {
                SetLoginInProgressState();
            }
            else if (_loginManager.IsLoggedIn)
            {
                SetLoggedInState(_loginManager.PlayerData);
            }
            else
            {
                SetLoggedOutState();
            }
        }

        private void SetLoggedOutState()
        {
            SetContainerVisibility(true, false, false);

            if (_loginButtonText != null)
            {
                _loginButtonText.text = _loginButtonLabel;
            }

            if (_loginButton != null)
            {
                _loginButton.interactable = true;
            }
        }

        private void SetLoginInProgressState()
        {
            SetContainerVisibility(false, false, true);

            if (_loginStatusText != null)
            {
                _loginStatusText.text = _waitingForLoginText;
            }
        }

        private void SetLoggedInState(PlayerData playerData)
        {
            SetContainerVisibility(false, true, false);

            if (_playerNameText != null)
            {
                // Null player data or a null nickname both display "Unknown".
                _playerNameText.text = playerData?.Nickname ?? "Unknown";
            }

            if (_playerIdText != null)
            {
                // With null player data the label reads just "ID: ", because concatenating a null
                // string adds nothing.
                _playerIdText.text = "ID: " + playerData?.Uuid;
            }

            if (_logoutButtonText != null)
            {
                _logoutButtonText.text = _logoutButtonLabel;
            }

            if (_logoutButton != null)
            {
                _logoutButton.interactable = true;
            }
        }

        /// <summary>
        /// Each state setter passes exactly one true flag, so only one of the three containers is
        /// active afterwards.
        /// </summary>
        private void SetContainerVisibility(bool loggedOut, bool loggedIn, bool inProgress)
        {
            if (_loggedOutContainer != null)
            {
                _loggedOutContainer.SetActive(loggedOut);
            }

            if (_loggedInContainer != null)
            {
                _loggedInContainer.SetActive(loggedIn);
            }

            if (_loginInProgressContainer != null)
            {
                _loginInProgressContainer.SetActive(inProgress);
            }
        }

        #endregion
        
        #region Button Handlers

        private void OnLoginButtonClicked()
        {
            if (_loginManager == null)
            {
                Debug.LogError("[UiLoginPopup] LoginManager is not assigned!");

                return;
            }

            // Forget starts the login without awaiting it; its outcome reaches this view only
            // through the OnLoginSuccess, OnLoginFailed or OnLoginCanceled handlers.
            _loginManager.StartLoginAsync().Forget();

            SetLoginInProgressState();
        }

        private void OnCancelLoginButtonClicked()
        {
            // Changes nothing in the view itself; the panel switch comes from the manager's
            // OnLoginCanceled event.
            _loginManager?.CancelLogin();
        }

        private void OnLogoutButtonClicked()
        {
            if (_loginManager == null)
            {
                return;
            }

            if (_logoutButton != null)
            {
                // Disabling the button blocks repeated logout clicks while a request runs.
                // OnLogoutFailed or a later SetLoggedInState turns it back on, and on success the
                // whole panel is hidden.
                _logoutButton.interactable = false;
            }

            _loginManager.LogoutAsync().Forget();
        }
        
        #endregion

        #region Event Handlers

        private void OnLoginSuccess(PlayerData playerData)
        {
            SetLoggedInState(playerData);
        }

        private void OnLoginFailed(string errorMessage)
        {
            // The normal label is written first and then replaced by the failure text on the same
            // button, which stays until the next SetLoggedOutState call.
            SetLoggedOutState();

            if (_loginButtonText != null)
            {
                _loginButtonText.text = _loginFailedText;
            }

            Debug.LogWarning("[UiLoginPopup] Login failed: " + errorMessage);
        }

        private void OnLoginCanceled()
        {
            SetLoggedOutState();
        }

        private void OnLogoutSuccess()
        {
            SetLoggedOutState();
        }

        private void OnLogoutFailed(string errorMessage)
        {
            // Only re-enables the button; the view stays on the logged-in panel with the same
            // player details.
            if (_logoutButton != null)
            {
                _logoutButton.interactable = true;
            }

            Debug.LogWarning("[UiLoginPopup] Logout failed: " + errorMessage);
        }

        #endregion
    }
}
