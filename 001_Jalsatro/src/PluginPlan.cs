/*
 * Holds a display copy of a PluginPlanData record, taking its fields one by one. Two plans are
 * equal when their UUID strings match exactly, with case counting; every other field is ignored
 * for equality and hashing.
 */
using System;
using System.Linq;

namespace Jalsatro
{
    public class PluginPlan
    {
        public String Image { get; set; }
        public String Name { get; set; }
        public String Author { get; set; }
        public String Status { get; set; }
        public Boolean IsInstalled { get; set; }
        public String InstallationPath { get; set; }
        public String Version { get; set; }
        public String InstallUrl { get; set; }
        public String UUID { get; set; }
        public String UpdateUrl { get; set; }
        public String UpdateVersion { get; set; }
        public PluginPlan(PluginPlanData pluginPlanData)
        {
            UUID = pluginPlanData.Uuid;
            Image = pluginPlanData.ImagePath;
            Name = pluginPlanData.Name;
            Author = pluginPlanData.Author;
            Status = pluginPlanData.PlanStatus;
            IsInstalled = pluginPlanData.IsInstalled;
            Version = pluginPlanData.Version;
            InstallUrl = pluginPlanData.InstallUrl;
            UpdateUrl = pluginPlanData.UpdateUrl;
            UpdateVersion = pluginPlanData.UpdateVersion;
            // Only the first of several file paths is kept; with none, the installation path is an
            // empty string.
            InstallationPath = pluginPlanData.FilePaths.Any() ? pluginPlanData.FilePaths.First() : string.Empty;
        }

        public override bool Equals(object obj)
        {
            if (!(obj is PluginPlan)) return false;

            return Equals((PluginPlan)obj);
        }

        protected bool Equals(PluginPlan other)
        {
            // Two plans whose UUIDs are both null count as equal, and GetHashCode gives both 0 to
            // stay consistent with that.
            return String.Equals(UUID, other.UUID);
        }

        public override int GetHashCode()
        {
            return UUID == null ? 0 : UUID.GetHashCode();
        }
    }
}
