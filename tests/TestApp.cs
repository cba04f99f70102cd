using System;
using System.IO;
using Autofac;
using Autofac.Extras.CommonServiceLocator;
using CommonServiceLocator;
using Jalsatro.Api;
using Jalsatro.Interfaces;
using Jalsatro.Network;
using Jalsatro.WinClient.Business;

namespace Jalsatro.Tests
{
    /// <summary>
    /// Joins the business parts as App's constructor and login do, against the stand-in API.
    /// </summary>
    internal static class TestApp
    {
        public const string UserName = "ann";

        public static readonly FakeApi Api = new FakeApi();
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "jalsatro-" + Guid.NewGuid().ToString("N"));
        public static readonly ApiClient ApiClient;
        private static bool _loggedIn;

        static TestApp()
        {
            var applicationState = PersistableApplicationState.Instance;
            var builder = new ContainerBuilder();
            builder.RegisterInstance(applicationState).As<IApplicationState>();
            var mediator = MediatorFactory.GetMediator();
            builder.RegisterInstance(mediator).AsSelf();
            builder.RegisterType<WebClientFactory>().As<IFactory<IWebClient>>();
            builder.RegisterType<ProcessStarter>().As<IProcessStarter>();
            builder.RegisterType<NetworkDetector>().As<INetworkDetector>();
            MappingConfiguration.Configure();
            JalsatroDirectory.SetEnvironment(DeploymentDetector.GetDeploymentEnvironment());
            JalsatroDirectory.SetBaseFolderOverride(Root);
            ApiClient = new ApiClient(applicationState, Api.Root, null);
            ApiClient.Initialize();
            builder.RegisterInstance(ApiClient).As<IApiClient>();
            builder.RegisterInstance(new ProjectsBusiness(applicationState, mediator, ApiClient));
            builder.RegisterInstance(new ProcessFactory());
            builder.RegisterInstance(new PluginPlanBusiness(ApiClient));
            var locator = new AutofacServiceLocator(builder.Build());
            ServiceLocator.SetLocatorProvider(() => locator);
            HashManager2.Instance.StartHashingAsync(new System.Collections.Generic.Dictionary<string, string>()).Wait();
        }

        /// <summary>
        /// Signs in through AuthenticateBusiness and sets up the user's folders as App.Login does.
        /// </summary>
        public static void Login()
        {
            Api.On("POST", "/v2/auth", 200, ApiClientTests.LoginJson);
            Api.On("GET", "/session", 200, "{\"id\":42,\"username\":\"" + UserName + "\"}");
            if (_loggedIn && PersistableApplicationState.Instance.IsAuthenticated)
                return;
            var result = new AuthenticateBusiness(PersistableApplicationState.Instance, ApiClient).Login(UserName, "secret").Result;
            if (!result.Success)
                throw new InvalidOperationException("Login failed");
            if (_loggedIn)
                return;
            _loggedIn = true;
            ClientSettingsDatabase.Instance.Initialize(UserName);
            ProjectDataManager.Instance.InitializeProjectDataAsync().Wait();
            // A folder of its own, in lower case: the client treats paths as case-insensitive, as on Windows.
            JalsatroDirectory.SetActiveUser(UserName, Root);
            JalsatroDirectory.Verify();
        }
    }
}
