namespace Launcher.UI.Pages.Presenters
{
    public interface IUiPageSignInView
    {
        string DefaultLoginFailedText { get; }
        string VersionPrefix { get; }
        string UnknownVersionLabel { get; }

        void SetErrorText(string message);
        void OpenNextPage();
        string ResolveLauncherVersion();
        void SetVersionText(string versionText);
        void NotifyVersionTextChanged(string versionText);
        void SetSignInButtonInteractable(bool interactable);
    }

    public enum UiPageSignInIntent
    {
        ViewEnabled,
        SignInClicked,
        RefreshVersion
    }
}
