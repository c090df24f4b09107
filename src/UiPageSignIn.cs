/*
 * Backs the sign-in page. Awake finds any unassigned login manager, router and launcher, builds a
 * presenter over an auth facade, labels and wires the sign-in button, then binds the presenter and
 * lets it initialize the view. Enables, clicks and version refresh requests are forwarded to the
 * presenter as intents. The presenter calls back into the view methods to set error and version
 * text, toggle the button and open the next page. OnEnable relies on the presenter made in Awake,
 * which Unity runs first on the same object.
 */
using System;
using Cysharp.Threading.Tasks;
using Launcher.Auth;
using Launcher.UI.Architecture;
using Launcher.UI.Pages.Presenters;
using MHLab.Patch.Launcher.Scripts;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Launcher.UI
{
    public class UiPageSignIn : UiPage, IUiPageSignInView
    {
        /// <summary>
        /// Awake writes this into the sign-in button's child text, replacing the label the scene
        /// had.
        /// </summary>
        [SerializeField] private string _signInButtonLabel = "SIGN IN";
        /// <summary>
        /// These three strings are exposed read-only through the properties at the end of the
        /// class.
        /// </summary>
        [SerializeField] private string _versionPrefix = "v";
        [SerializeField] private string _unknownVersionLabel = "-";
        [SerializeField] private string _defaultLoginFailedText = "Login failed";

        [Header("Dependencies")]
        [SerializeField] private LoginManager _loginManager;
        [SerializeField] private UiRouter _router;
        [SerializeField] private LauncherBase _launcher;
        /// <summary>
        /// The page opened after sign-in. A blank id makes OpenNextPage do nothing.
        /// </summary>
        [SerializeField] private string _nextViewId = "Enter";

        [Header("UI")]
        [SerializeField] private TMP_Text _versionText;
        [SerializeField] private TMP_Text _errorText;
        [SerializeField] private Button _signInButton;
        private IAuthFacade _authFacade;
        private UiPageSignInPresenter _presenter;

        /// <summary>
        /// Raised only through NotifyVersionTextChanged.
        /// </summary>
        public event Action<string> OnVersionTextChanged;
        public void RefreshLauncherVersionText()
        {
            _presenter?.HandleIntent(UiPageSignInIntent.RefreshVersion);
        }


        private void Awake()
        {
            if (_loginManager == null)
            {
                _loginManager = FindObjectOfType<LoginManager>();
            }

            if (_router == null)
            {
                _router = FindObjectOfType<UiRouter>();
            }

            if (_launcher == null)
            {
                _launcher = FindObjectOfType<LauncherBase>();
            }

            _authFacade = new LoginManagerAuthFacade(_loginManager);
            _presenter = new UiPageSignInPresenter(this, _authFacade);

            if (_signInButton != null)
            {
                _signInButton.onClick.AddListener(OnSignInButtonClicked);

                // Only the first text found under the button is relabeled.
                var signInButtonText = _signInButton.GetComponentInChildren<TMP_Text>();
                if (signInButtonText != null)
                {
                    signInButtonText.text = _signInButtonLabel;
                }
            }

            // Binding happens after the button is wired and before OnEnable sends ViewEnabled.
            _presenter.Bind();
            _presenter.InitializeView();
        }


        private void OnEnable()
        {
            _presenter?.HandleIntent(UiPageSignInIntent.ViewEnabled);
        }

        /// <summary>
        /// Cleanup happens on destroy rather than disable, mirroring the setup in Awake, so the
        /// click listener persists while the page is hidden.
        /// </summary>
        private void OnDestroy()
        {
            if (_signInButton != null)
            {
                _signInButton.onClick.RemoveListener(OnSignInButtonClicked);
            }

            _presenter?.Unbind();
        }

        private void OnSignInButtonClicked()
        {
            _presenter?.HandleIntent(UiPageSignInIntent.SignInClicked);
        }

        public void SetErrorText(string message)
        {
            if (_errorText == null)
            {
                return;
            }

            _errorText.text = message ?? string.Empty;
        }

        public void OpenNextPage()
        {
            // Fire-and-forget, so this returns before the next page has opened.
            OpenNextPageAfterLogin().Forget();
        }

        private async UniTask OpenNextPageAfterLogin()
        {
            if (_router == null || string.IsNullOrWhiteSpace(_nextViewId))
            {
                return;
            }

            await _router.OpenPageAsync(_nextViewId);
        }

        public void SetVersionText(string versionText)
        {
            if (_versionText != null)
            {
                _versionText.text = versionText;
            }
        }

        public void NotifyVersionTextChanged(string versionText)
        {
            OnVersionTextChanged?.Invoke(versionText);
        }


        public string ResolveLauncherVersion()
        {
            // Prefers the launcher's displayed software version, trimmed and stripped of leading v
            // or V characters, so " V1.2 " gives "1.2". When that text is missing or blank, it
            // falls back to Application.version.
            if (_launcher?.Data != null)
            {
                var softwareVersion = _launcher.Data.SoftwareVersion != null ? _launcher.Data.SoftwareVersion.text : null;
                if (!string.IsNullOrWhiteSpace(softwareVersion))
                {
                    return softwareVersion.Trim().TrimStart('v', 'V');
                }
            }

            return Application.version;
        }


        public void SetSignInButtonInteractable(bool interactable)
        {
            if (_signInButton == null)
            {
                return;
            }

            _signInButton.interactable = interactable;
        }

        public string DefaultLoginFailedText => _defaultLoginFailedText;

        public string VersionPrefix => _versionPrefix;

        public string UnknownVersionLabel => _unknownVersionLabel;
    }
}
