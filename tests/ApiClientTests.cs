using System;
using System.Security.Authentication;
using Jalsatro.Api;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Jalsatro.Tests
{
    public class ApiClientTests : IDisposable
    {
        internal const string LoginJson = "{\"success\":true,\"auth_token\":\"tok-123\",\"email\":\"ann@mail.example\",\"username\":\"ann\",\"user_channel\":\"ch-ann\",\"sub_key\":\"sub-1\",\"id\":42}";

        private readonly FakeApi _api = new FakeApi();
        private readonly ApiClient _client;

        public ApiClientTests()
        {
            _client = new ApiClient(PersistableApplicationState.Instance, _api.Root, null);
            _client.Initialize();
        }

        public void Dispose()
        {
            _client.Logout();
            _api.Dispose();
        }

        [Fact]
        public void LoginStoresTheUserAndSendsItsTokenOnLaterCalls()
        {
            _api.On("POST", "/v2/auth", 200, LoginJson);
            _api.On("GET", "/session", 200, "{\"id\":42,\"username\":\"ann\"}");

            var login = _client.LoginAsync("ann", "secret").Result;
            var session = _client.GetSessionAsync().Result;

            Assert.Equal(200, login.StatusCode);
            Assert.True(PersistableApplicationState.Instance.IsAuthenticated);
            Assert.Equal("ann", PersistableApplicationState.Instance.GetCurrentUserName());
            Assert.Equal("ann", session.Data.Username);
            var sent = _api.Requests[1];
            Assert.Equal("Token token=\"tok-123\"", sent.Headers["Authorization"]);
            Assert.Equal(PersistableApplicationState.Instance.GetMachineId(), sent.Headers["X-Source"]);
        }

        [Fact]
        public void LoginWithMissingUserFieldsIsRetriedOnceAndReportedAsBadRequest()
        {
            _api.On("POST", "/v2/auth", 200, "{\"success\":true,\"auth_token\":\"tok-123\",\"username\":\"ann\"}");

            var login = _client.LoginAsync("ann", "secret").Result;

            Assert.Equal(400, login.StatusCode);
            Assert.Equal(2, _api.Requests.Count);
            Assert.False(PersistableApplicationState.Instance.IsAuthenticated);
        }

        [Fact]
        public void UnauthorizedAnswerSignsOutAndBroadcastsAuthFailure()
        {
            _api.On("POST", "/v2/auth", 200, LoginJson);
            _api.On("GET", "/session", 401, "{}");
            var failures = 0;
            MediatorFactory.GetMediator().RegisterForMessage("AuthFailure", () => failures++);
            _client.LoginAsync("ann", "secret").Wait();

            var error = Assert.Throws<AggregateException>(() => _client.GetSessionAsync().Wait());

            Assert.IsType<AuthenticationException>(error.InnerException);
            Assert.False(PersistableApplicationState.Instance.IsAuthenticated);
            Assert.Equal(1, failures);
            Assert.Throws<AggregateException>(() => _client.GetSessionAsync().Wait());
            Assert.Equal(2, _api.Requests.Count);
        }

        [Fact]
        public void TooManyRequestsOnTheProjectListIsReturnedWithTheUserKept()
        {
            _api.On("POST", "/v2/auth", 200, LoginJson);
            _api.On("GET", "/v2/projects", 429, "{}");
            _client.LoginAsync("ann", "secret").Wait();

            var projects = _client.GetSyncedProjectsAsync().Result;

            Assert.Equal(429, projects.StatusCode);
            Assert.True(PersistableApplicationState.Instance.IsAuthenticated);
            Assert.Equal("1000", _api.Requests[1].Query["per_page"]);
        }
    }
}
