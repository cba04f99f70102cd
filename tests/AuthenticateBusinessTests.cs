using System.Linq;
using Jalsatro.Api;
using Jalsatro.WinClient.Business;
using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Repository.Hierarchy;
using Xunit;

namespace Jalsatro.Tests
{
    public class AuthenticateBusinessTests
    {
        private static AuthenticateBusiness Business(ApiClient client = null)
        {
            return new AuthenticateBusiness(PersistableApplicationState.Instance, client ?? TestApp.ApiClient);
        }

        /// <summary>
        /// The analytics events the Mixpanel stand-in is given while the action runs.
        /// </summary>
        private static string[] Tracked(System.Action action)
        {
            var appender = new MemoryAppender();
            var logger = (Logger)LogManager.GetLogger("Mixpanel").Logger;
            logger.AddAppender(appender);
            logger.Level = Level.All;
            logger.Repository.Configured = true;
            try
            {
                action();
                return appender.GetEvents().Select(e => e.RenderedMessage).ToArray();
            }
            finally
            {
                logger.RemoveAppender(appender);
            }
        }

        [Fact]
        public void LoginGivesTheUserAndLogoutEndsTheSession()
        {
            TestApp.Login();
            var business = Business();
            AuthenticateResult login = null;

            var tracked = Tracked(() => login = business.Login("ann", "secret").Result);
            var check = business.LoginCheck().Result;
            business.Logout();

            Assert.True(login.Success);
            Assert.Contains(tracked, t => t.StartsWith("Track Authentication succeeded") && t.Contains("login=ann"));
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

            AuthenticateResult login = null;

            var tracked = Tracked(() => login = Business().Login("ann", "wrong").Result);

            Assert.False(login.Success);
            Assert.False(login.NetworkError);
            Assert.Contains(tracked, t => t.StartsWith("Track Authentication failed") && t.Contains("reason=bad password"));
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
