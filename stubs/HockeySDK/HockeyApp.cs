// Stand-in for HockeySDK (HockeyApp crash reporting), which is not served here and whose service
// has ended. A crash-report service is not rebuilt: reports are never
// sent (the app logs crashes itself). Only the members the app calls.
using System;
using System.Threading.Tasks;
using log4net;

namespace HockeyApp
{
    public interface IHockeyClientConfigurable
    {
    }

    public class HockeyClient : IHockeyClientConfigurable
    {
        internal static readonly ILog Log = LogManager.GetLogger("HockeyApp");

        public static HockeyClient Current { get; } = new HockeyClient();

        internal Func<Exception, string> DescriptionLoader { get; set; }
    }

    public class HockeyPlatformHelperWPF
    {
        public string AppVersion { get; set; }
    }

    public static class HockeyClientWPFExtensions
    {
        public static IHockeyClientConfigurable Configure(this HockeyClient client, string appId)
        {
            HockeyClient.Log.InfoFormat("Crash reports for {0} are logged only", appId);
            return client;
        }

        public static Task<bool> SendCrashesAsync(this HockeyClient client, bool sendWithoutAsking)
        {
            HockeyClient.Log.Info("Crash reports are not sent");
            return Task.FromResult(false);
        }
    }

    public static class HockeyClientConfigurationExtensions
    {
        public static IHockeyClientConfigurable SetExceptionDescriptionLoader(this IHockeyClientConfigurable configurable, Func<Exception, string> descriptionLoader)
        {
            HockeyClient.Current.DescriptionLoader = descriptionLoader;
            return configurable;
        }
    }
}

namespace HockeyApp.PCL
{
    public static class HockeyClientPCLExtensions
    {
        public static void Configure(this HockeyApp.HockeyClient client, HockeyApp.HockeyPlatformHelperWPF platformHelper)
        {
            HockeyApp.HockeyClient.Log.InfoFormat("Crash reports for version {0}", platformHelper.AppVersion);
        }
    }
}
