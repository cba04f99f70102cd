/*
 * Builds and parses the command-line switches passed between launches of the application: a
 * version switch of the form "/version=<version>", an update-skip flag and settings-reset flags,
 * plus reading ClickOnce activation data. GetVersionArgument and GetAppLaunchArguments build
 * launch arguments from the deployed version, and the Parse methods read them back from an
 * argument array.
 */
using System;
using System.Collections.Generic;
using System.Deployment.Application;
using System.Diagnostics;
using System.Linq;
using log4net;

namespace Jalsatro.Install.Common
{
	public static class AppParameters
	{
		private static readonly ILog Log = LogManager.GetLogger(typeof (AppParameters));

		public const string StartupArgument = "-startup";
		public const string UpdateArgument = "-update";
		public const string ElevateArgument = "-elevate";
		public const string SkipUpdateArgument = "-skipupdate";
		public const string ResetSettingsArgument = "-resetsettings";
		public const string ResetSoftArgument = "/soft";
		public const string ContinueUpdateArgument = "-continue";

		public const string VersionArgument = "/version";
		public const char VersionSplitter = '=';

		private static int Pid => Process.GetCurrentProcess().Id;

		public static Version ParseVersionFromArguments(string[] arguments)
		{
			Version version = null;
			string versionParameter = arguments.FirstOrDefault(s => s.StartsWith(VersionArgument));
			if (versionParameter != null)
			{
				var versionString = versionParameter.Split(VersionSplitter).LastOrDefault();
				if (versionString != null)
				{
					version = new Version(versionString);
				}
			}

			return version;
		}

		public static bool ParseUpdateSkipFromArguments(string[] arguments)
		{
			// Each flag check needs an exact, case-sensitive match of a whole argument; a null or
			// empty array gives false.
			if ((arguments == null) || (arguments.Length == 0)) return false;
			return arguments.Any(s => s == SkipUpdateArgument);
		}

		public static bool ParseSettingsResetFromArguments(string[] arguments)
		{
			if ((arguments == null) || (arguments.Length == 0)) return false;
			return arguments.Any(s => s == ResetSettingsArgument);
		}

		public static bool ParseSoftResetFromArguments(string[] arguments)
		{
			if ((arguments == null) || (arguments.Length == 0)) return false;
			return arguments.Any(s => s == ResetSoftArgument);
		}

		public static string GetVersionArgument()
		{
			var appVersion = ApplicationDeployment.IsNetworkDeployed ? ApplicationDeployment.CurrentDeployment.CurrentVersion : new Version("0.0.0.0");

			return string.Format("{0}{1}{2}", VersionArgument, VersionSplitter, appVersion);
		}

		public static string GetUpdateSkipArgument()
		{
			return SkipUpdateArgument;
		}

		public static string GetAppLaunchArguments(bool skipUpdate)
		{
			if (skipUpdate)
			{
				return string.Format("{0} {1}", GetVersionArgument(), GetUpdateSkipArgument());
			}

			return GetVersionArgument();
		}

		public static List<string> GetActivationArguments()
		{
			var args = new List<string>();

			try
			{
				// Activation data is read from the app domain's setup information; any exception
				// is logged, and the list collected so far is returned.
				var activationData = AppDomain.CurrentDomain.SetupInformation.ActivationArguments.ActivationData;
				if (activationData != null)
				{
					args.AddRange(activationData);
				}

				foreach (var arg in args)
				{
					Log.Info($"Starting {Pid} with {arg}");
				}
			}
			catch (Exception e)
			{
				LogHelper.ExceptionHandled(Log, e);
			}

			return args;
		}
	}
}
