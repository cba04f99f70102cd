/*
 * Plain data record for a plugin plan, read field by field by the PluginPlan constructor.
 */
using System;
using System.Collections.Generic;

namespace Jalsatro
{
    public class PluginPlanData
    {
        public String ImagePath { get; set; }
        public String Name { get; set; }
        public String Author { get; set; }
        public String PlanStatus { get; set; }
        public Boolean IsInstalled { get; set; }
        public String Version { get; set; }
        public String InstallUrl { get; set; }
        public String Uuid { get; set; }
        public List<String> FilePaths { get; set; }
        public String UpdateUrl { get; set; }
        public String UpdateVersion { get; set; }

        /// <summary>
        /// FilePaths starts as an empty list so PluginPlan can call Any on it without a null check.
        /// </summary>
        public PluginPlanData()
        {
            FilePaths = new List<String>();
        }
    }
}
