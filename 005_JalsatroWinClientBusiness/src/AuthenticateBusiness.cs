using System;
using System.Security.Authentication;
using System.Threading.Tasks;
using AutoMapper;
using Jalsatro.Api;
using Jalsatro.Interfaces;
using log4net;

namespace Jalsatro.WinClient.Business
{
    /// <summary>
    /// Signs the user in and out through the API, and tells whether a stored login still holds.
    /// </summary>
    public class AuthenticateBusiness
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(AuthenticateBusiness));

        private readonly IApplicationState _applicationState;
        private readonly IApiClient _apiClient;

        public AuthenticateBusiness(IApplicationState applicationState, IApiClient apiClient)
        {
            _applicationState = applicationState;
            _apiClient = apiClient;
        }

        /// <summary>
        /// Succeeds with the user when a stored login is accepted by the server.
        /// </summary>
        public async Task<AuthenticateResult> LoginCheck()
        {
            if (!_applicationState.IsAuthenticated)
            {
                return new AuthenticateResult();
            }
            return await GetUser();
        }

        public async Task<AuthenticateResult> Login(string username, string password)
        {
            try
            {
                var login = await _apiClient.LoginAsync(username, password);
                if (!login.IsSuccess() || !_applicationState.IsAuthenticated)
                {
                    MixpanelManager.Instance.AuthenticationFailed(username, login.Data?.Message, login.StatusCode);
                    return new AuthenticateResult { NetworkError = login.StatusCode == 0 };
                }
                MixpanelManager.Instance.AuthenticationSucceeded(username);
                return await GetUser();
            }
            catch (Exception e)
            {
                LogHelper.ExceptionHandled(Log, "Login", e);
                MixpanelManager.Instance.AuthenticationFailed(username, e.Message, 0);
                return new AuthenticateResult { NetworkError = true };
            }
        }

        public void Logout()
        {
            _apiClient.Logout();
        }

        /// <summary>
        /// The signed-in user's profile; a refused session (401) means signed out, no answer a
        /// network error.
        /// </summary>
        private async Task<AuthenticateResult> GetUser()
        {
            try
            {
                var session = await _apiClient.GetSessionAsync();
                if (!session.IsSuccess() || session.Data == null)
                {
                    return new AuthenticateResult { NetworkError = session.StatusCode == 0 };
                }
                var user = Mapper.Map<User>(session.Data);
                user.Email = _applicationState.GetUserInfo().Email;
                return new AuthenticateResult { Success = true, User = user };
            }
            catch (AuthenticationException)
            {
                return new AuthenticateResult();
            }
            catch (Exception e)
            {
                LogHelper.ExceptionHandled(Log, "Session", e);
                return new AuthenticateResult { NetworkError = true };
            }
        }
    }
}
