using System;
using System.Configuration;

namespace Jalsatro
{
    /// <summary>
    /// Reads the environment name from app settings. A JalsatroDeploymentEnvironment variable
    /// overrides it.
    /// </summary>
    public static class DeploymentDetector
    {
        public static string GetDeploymentEnvironment()
        {
            var environment = ConfigurationManager.AppSettings["DeploymentEnvironment"];

            var overrideEnvironment = Environment.GetEnvironmentVariable("JalsatroDeploymentEnvironment");

            if (overrideEnvironment != null)
            {
                environment = overrideEnvironment;
            }

            // Throws NullReferenceException when neither the setting nor the variable exists.
            return environment.ToLower();

        }
    }
}
