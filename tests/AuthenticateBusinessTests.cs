using Jalsatro.Api;
using Jalsatro.WinClient.Business;
using Xunit;

namespace Jalsatro.Tests
{
    public class AuthenticateBusinessTests
    {
        private static AuthenticateBusiness Business(ApiClient client = null)
        {
            return new AuthenticateBusiness(PersistableApplicationState.Instance, client ?? TestApp.ApiClient);
        }

        [Fact]
        public void LoginGivesTheUserAndLogoutEndsTheSession()
        {
            TestApp.Login();
            var business = Business();

            var login = business.Login("ann", "secret").Result;
            var check = business.LoginCheck().Result;
            business.Logout();

            Assert.True(login.Success);
            Assert.Equal(42, login.User.Id);
            Assert.Equal("ann@mail.example", login.User.Email);
            Assert.True(check.Success);
            Assert.False(business.LoginCheck().Result.Success);
            Assert.False(PersistableApplicationState.Instance.IsAuthenticated);
        }

        [Fact]
        public void RefusedLoginIsNotANetworkError()
        {
            TestApp.Api.On("POST", "/v2/auth", 200, "{\"success\":false,\"message\":\"bad password\"}");

            var login = Business().Login("ann", "wrong").Result;

            Assert.False(login.Success);
            Assert.False(login.NetworkError);
        }

        [Fact]
        public void LoginWithoutAServerIsANetworkError()
        {
            string root;
            using (var closed = new FakeApi())
                root = closed.Root;
            var client = new ApiClient(PersistableApplicationState.Instance, root, null);
            client.Initialize();

            var login = Business(client).Login("ann", "secret").Result;

            Assert.False(login.Success);
            Assert.True(login.NetworkError);
        }
    }
}
