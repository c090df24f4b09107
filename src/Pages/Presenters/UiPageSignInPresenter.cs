/*
 * Coordinates the sign-in page by turning view intents into calls on IAuthFacade and turning login
 * events back into view updates. Bind must run before login outcomes can reach the page, and
 * Unbind removes the same handlers; both do nothing without a facade. Starting login is
 * fire-and-forget, so success, failure and cancel are handled only through the events, not through
 * the returned bool.
 */
using Cysharp.Threading.Tasks;
using Launcher.UI.Architecture;
namespace Launcher.UI.Pages.Presenters
{
    /// <summary>
    /// Page-level presenter for SignInPage.
    /// Keeps only minimal orchestration for login start flow.
    /// </summary>
    public sealed class UiPageSignInPresenter
    {
        private readonly IUiPageSignInView _view;
        private readonly IAuthFacade _authFacade;

        public UiPageSignInPresenter(IUiPageSignInView view, IAuthFacade authFacade)
        {
            _view = view;
            _authFacade = authFacade;
        }

        /// <summary>
        /// Calling Bind twice without Unbind subscribes each handler twice, so every login event
        /// would be handled twice.
        /// </summary>
        public void Bind()
        {
            if (_authFacade == null)
            {
                return;
            }

            _authFacade.OnLoginSuccess += OnLoginSuccess;
            _authFacade.OnLoginFailed += OnLoginFailed;
            _authFacade.OnLoginCanceled += OnLoginCanceled;
        }

        public void Unbind()
        {
            if (_authFacade == null)
            {
                return;
            }

            // Method-group conversion produces delegates equal to those added in Bind, so these
            // removals succeed.
            _authFacade.OnLoginSuccess -= OnLoginSuccess;
            _authFacade.OnLoginFailed -= OnLoginFailed;
            _authFacade.OnLoginCanceled -= OnLoginCanceled;
        }

        public void HandleIntent(UiPageSignInIntent intent)
        {
            switch (intent)
            {
                case UiPageSignInIntent.ViewEnabled:
                    _view.SetErrorText(string.Empty);
                    // An existing session skips the version and button refresh and moves straight
                    // to the next page.
                    if (_authFacade != null && _authFacade.IsLoggedIn)
                    {
                        _view.OpenNextPage();
                        return;
                    }

                    RefreshVersionText();
                    RefreshSignInButtonState();
                    break;

                case UiPageSignInIntent.SignInClicked:
                    StartLogin();
                    break;

                case UiPageSignInIntent.RefreshVersion:
                    RefreshVersionText();
                    break;
            }
        }

        public void InitializeView()
        {
            RefreshVersionText();
            RefreshSignInButtonState();
            _view.SetErrorText(string.Empty);
        }

        private void StartLogin()
        {
            if (_authFacade == null)
            {
                _view.SetErrorText("Login service is unavailable");
                return;
            }

            _view.SetErrorText(string.Empty);
            // Forget drops the awaited bool; errors and success reach the view only through
            // OnLoginFailed and OnLoginSuccess.
            StartLoginFlowAsync().Forget();
        }

        private async UniTaskVoid StartLoginFlowAsync()
        {
            await _authFacade.StartLoginAsync();
        }

        private void OnLoginSuccess(Auth.PlayerData playerData)
        {
            _view.SetErrorText(string.Empty);
            RefreshSignInButtonState();
            _view.OpenNextPage();
        }

        private void OnLoginFailed(string errorMessage)
        {
            // A null or blank failure message is replaced by the view's default text.
            _view.SetErrorText(string.IsNullOrWhiteSpace(errorMessage) ? _view.DefaultLoginFailedText : errorMessage);
            RefreshSignInButtonState();
        }

        private void OnLoginCanceled()
        {
            _view.SetErrorText(string.Empty);
            RefreshSignInButtonState();
        }

        private void RefreshVersionText()
        {
            string version = _view.ResolveLauncherVersion();
            if (string.IsNullOrWhiteSpace(version))
            {
                version = _view.UnknownVersionLabel;
            }

            string prefix = _view.VersionPrefix;
            // For example, prefix "v" and version "1.2" give "v1.2"; a blank prefix leaves the
            // bare version, and a blank version becomes UnknownVersionLabel first.
            string versionText = string.IsNullOrWhiteSpace(prefix)
                ? version
                : prefix + version;

            _view.SetVersionText(versionText);
            _view.NotifyVersionTextChanged(versionText);
        }

        private void RefreshSignInButtonState()
        {
            // Always enables the button; IsLoginInProgress is not consulted, and the presenter
            // never disables it.
            _view.SetSignInButtonInteractable(true);
        }
    }
}
