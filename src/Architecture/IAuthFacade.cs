/*
 * Declares the login contract that UI pages depend on and adapts a LoginManager to it. The adapter
 * keeps one reference supplied at construction and forwards every property, event and call to it.
 * When that reference is null, each member degrades instead of throwing: state reads give false or
 * null, event subscriptions are dropped, async calls finish with false, and cancel does nothing.
 * Handlers are attached directly to the manager's events, so the manager raises them, and a page
 * must remove the same delegate through the facade to detach.
 */
using System;
using Cysharp.Threading.Tasks;
using Launcher.Auth;

namespace Launcher.UI.Architecture
{
    /// <summary>
    /// Auth boundary for UI Toolkit pages.
    /// Pages must not bypass this facade and access login internals directly.
    /// </summary>
    public interface IAuthFacade
    {
        bool IsLoggedIn { get; }
        bool IsLoginInProgress { get; }
        PlayerData PlayerData { get; }

        /// <summary>
        /// In the adapter these accessors hold no delegate of their own; subscribing adds the
        /// handler straight to the matching LoginManager event.
        /// </summary>
        event Action<PlayerData> OnLoginSuccess;
        event Action<string> OnLoginFailed;
        event Action OnLoginCanceled;
        event Action OnLogoutSuccess;
        event Action<string> OnLogoutFailed;

        UniTask<bool> StartLoginAsync();
        void CancelLogin();
        UniTask<bool> LogoutAsync();
    }

    /// <summary>
    /// Adapter that keeps existing LoginManager behaviour while satisfying the UI facade contract.
    /// </summary>
    public sealed class LoginManagerAuthFacade : IAuthFacade
    {
        /// <summary>
        /// Readonly and possibly null; since it can never be set later, a facade built with null
        /// stays inert for its whole life.
        /// </summary>
        private readonly LoginManager _loginManager;

        public LoginManagerAuthFacade(LoginManager loginManager)
        {
            _loginManager = loginManager;
        }

        public bool IsLoggedIn => _loginManager != null && _loginManager.IsLoggedIn;
        public bool IsLoginInProgress => _loginManager != null && _loginManager.IsLoginInProgress;
        /// <summary>
        /// Null both when no manager is assigned and when the manager itself has no player data.
        /// </summary>
        public PlayerData PlayerData => _loginManager?.PlayerData;

        public event Action<PlayerData> OnLoginSuccess
        {
            add
            {
                // A handler added while no manager is assigned is discarded, so it will never be
                // called.
                if (_loginManager != null)
                {
                    _loginManager.OnLoginSuccess += value;
                }
            }
            remove
            {
                if (_loginManager != null)
                {
                    _loginManager.OnLoginSuccess -= value;
                }
            }
        }

        public event Action<string> OnLoginFailed
        {
            add
            {
                if (_loginManager != null)
                {
                    _loginManager.OnLoginFailed += value;
                }
            }
            remove
            {
                if (_loginManager != null)
                {
                    _loginManager.OnLoginFailed -= value;
                }
            }
        }

        public event Action OnLoginCanceled
        {
            add
            {
                if (_loginManager != null)
                {
                    _loginManager.OnLoginCanceled += value;
                }
            }
            remove
            {
                if (_loginManager != null)
                {
                    _loginManager.OnLoginCanceled -= value;
                }
            }
        }

        public event Action OnLogoutSuccess
        {
            add
            {
                if (_loginManager != null)
                {
                    _loginManager.OnLogoutSuccess += value;
                }
            }
            remove
            {
                if (_loginManager != null)
                {
                    _loginManager.OnLogoutSuccess -= value;
                }
            }
        }

        public event Action<string> OnLogoutFailed
        {
            add
            {
                if (_loginManager != null)
                {
                    _loginManager.OnLogoutFailed += value;
                }
            }
            remove
            {
                if (_loginManager != null)
                {
                    _loginManager.OnLogoutFailed -= value;
                }
            }
        }

        public UniTask<bool> StartLoginAsync()
        {
            if (_loginManager == null)
            {
                // Completes immediately with false and raises no OnLoginFailed, so callers that
                // rely only on events see no outcome.
                return UniTask.FromResult(false);
            }

            return _loginManager.StartLoginAsync();
        }

        public void CancelLogin()
        {
            _loginManager?.CancelLogin();
        }

        public UniTask<bool> LogoutAsync()
        {
            if (_loginManager == null)
            {
                return UniTask.FromResult(false);
            }

            return _loginManager.LogoutAsync();
        }
    }
}
