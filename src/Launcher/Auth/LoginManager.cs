using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;

namespace Launcher.Auth
{
    /// <summary>
    /// Signs the player in through a browser login attempt, keeps the session between starts and
    /// signs out, all through the URLs that LoginConfig builds.
    /// </summary>
    public class LoginManager : MonoBehaviour
    {
        private const string SessionTokenKey = "Launcher.Auth.SessionToken";
        private static readonly HttpClient HttpClient = new HttpClient();

        [SerializeField] private LoginConfig _loginConfig;

        private string _sessionToken;
        private CancellationTokenSource _loginCts;

        public event Action<PlayerData> OnLoginSuccess;
        public event Action<string> OnLoginFailed;
        public event Action OnLoginCanceled;
        public event Action OnLogoutSuccess;
        public event Action<string> OnLogoutFailed;

        public bool IsLoggedIn => PlayerData != null;
        public bool IsLoginInProgress => _loginCts != null;
        public PlayerData PlayerData { get; private set; }

        /// <summary>
        /// A session kept from an earlier start is checked with the server, and a valid one signs
        /// the player in without the browser step.
        /// </summary>
        private void Awake()
        {
            string sessionToken = PlayerPrefs.GetString(SessionTokenKey, string.Empty);
            if (!string.IsNullOrEmpty(sessionToken))
            {
                RunLoginAsync(cancellationToken => RestoreSessionAsync(sessionToken, cancellationToken), true).Forget();
            }
        }

        /// <summary>
        /// Completes with false, and starts nothing, while another sign-in is in progress.
        /// </summary>
        public UniTask<bool> StartLoginAsync()
        {
            return RunLoginAsync(SignInThroughBrowserAsync, false);
        }

        public void CancelLogin()
        {
            if (_loginCts == null)
            {
                return;
            }

            _loginCts.Cancel();
            _loginCts = null;
            OnLoginCanceled?.Invoke();
        }

        /// <summary>
        /// A failed call keeps the session, so the player stays signed in.
        /// </summary>
        public async UniTask<bool> LogoutAsync()
        {
            try
            {
                await SendAsync(HttpMethod.Post, _loginConfig.LogoutUrl(), _sessionToken, CancellationToken.None);
            }
            catch (Exception exception)
            {
                OnLogoutFailed?.Invoke(exception.Message);
                return false;
            }

            _sessionToken = null;
            PlayerData = null;
            PlayerPrefs.DeleteKey(SessionTokenKey);
            OnLogoutSuccess?.Invoke();
            return true;
        }

        private async UniTask<bool> RunLoginAsync(Func<CancellationToken, UniTask<(string, PlayerData)>> signIn, bool isRestore)
        {
            if (_loginCts != null)
            {
                return false;
            }

            using var loginCts = new CancellationTokenSource();
            _loginCts = loginCts;
            try
            {
                (string sessionToken, PlayerData playerData) = await signIn(loginCts.Token);
                _loginCts = null;
                _sessionToken = sessionToken;
                PlayerData = playerData;
                PlayerPrefs.SetString(SessionTokenKey, sessionToken);
                OnLoginSuccess?.Invoke(playerData);
                return true;
            }
            catch (Exception exception) when (!loginCts.IsCancellationRequested)
            {
                _loginCts = null;
                if (!isRestore)
                {
                    OnLoginFailed?.Invoke(exception.Message);
                }
                else if (exception is HttpRequestException { StatusCode: HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden })
                {
                    // Only a session the server refuses is forgotten; an unreachable server keeps it.
                    PlayerPrefs.DeleteKey(SessionTokenKey);
                }

                return false;
            }
            catch (OperationCanceledException)
            {
                return false;
            }
        }

        /// <summary>
        /// Creates a login attempt, opens its page in the browser, polls until the attempt is
        /// approved or the timeout passes, then claims it for a session.
        /// </summary>
        private async UniTask<(string, PlayerData)> SignInThroughBrowserAsync(CancellationToken cancellationToken)
        {
            ApiResponse attempt = await SendAsync(HttpMethod.Post, _loginConfig.CreateLoginAttemptUrl, null, cancellationToken);
            Application.OpenURL(attempt.loginUrl);

            DateTime deadline = DateTime.UtcNow.AddSeconds(_loginConfig.LoginTimeoutSeconds);
            string status = null;
            while (status != "approved")
            {
                if (DateTime.UtcNow >= deadline)
                {
                    throw new TimeoutException("Login timed out");
                }

                if (status != null)
                {
                    await UniTask.Delay(TimeSpan.FromSeconds(_loginConfig.PollingIntervalSeconds), cancellationToken: cancellationToken);
                }

                status = (await SendAsync(HttpMethod.Get, _loginConfig.GetLoginAttemptStatusUrl(attempt.attemptId), null, cancellationToken)).status;
                if (status != "approved" && status != "pending")
                {
                    throw new InvalidOperationException("Login was not approved");
                }
            }

            ApiResponse session = await SendAsync(HttpMethod.Post, _loginConfig.ClaimLoginAttemptUrl(attempt.attemptId), null, cancellationToken);
            return (session.token, await ReadPlayerDataAsync(session, session.token, cancellationToken));
        }

        private async UniTask<(string, PlayerData)> RestoreSessionAsync(string sessionToken, CancellationToken cancellationToken)
        {
            ApiResponse player = await SendAsync(HttpMethod.Get, _loginConfig.ValidateSessionUrl(), sessionToken, cancellationToken);
            return (sessionToken, await ReadPlayerDataAsync(player, sessionToken, cancellationToken));
        }

        /// <summary>
        /// Where a player-data URL is configured, the player is read from it; otherwise from the
        /// response that named the player.
        /// </summary>
        private async UniTask<PlayerData> ReadPlayerDataAsync(ApiResponse player, string sessionToken, CancellationToken cancellationToken)
        {
            string playerDataUrl = _loginConfig.GetPlayerDataUrl();
            if (!string.IsNullOrEmpty(playerDataUrl))
            {
                player = await SendAsync(HttpMethod.Get, playerDataUrl.Replace("{uuid}", Uri.EscapeDataString(player.uuid ?? string.Empty)), sessionToken, cancellationToken);
            }

            return new PlayerData { Uuid = player.uuid, Nickname = player.nickname };
        }

        private static async UniTask<ApiResponse> SendAsync(HttpMethod method, string url, string sessionToken, CancellationToken cancellationToken)
        {
            using var request = new HttpRequestMessage(method, url);
            if (!string.IsNullOrEmpty(sessionToken))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", sessionToken);
            }

            using HttpResponseMessage response = await HttpClient.SendAsync(request, cancellationToken);
            response.EnsureSuccessStatusCode();
            return JsonUtility.FromJson<ApiResponse>(await response.Content.ReadAsStringAsync());
        }

        /// <summary>
        /// The fields of every answer of the sign-in API; each answer fills those it has.
        /// </summary>
        [Serializable]
        private class ApiResponse
        {
            public string attemptId;
            public string loginUrl;
            public string status;
            public string token;
            public string uuid;
            public string nickname;
        }
    }
}
