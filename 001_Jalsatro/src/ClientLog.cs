/*
 * Builds client log records. ClientLog.CreateEntry instantiates any ClientLogEntry subclass and
 * stamps it with the session id, the local clock time and the process start time. Each subclass
 * sets its own EntryType in its constructor, which runs before the object initializer, so the two
 * never overwrite each other.
 */
using System;
using System.Collections.Generic;

using Newtonsoft.Json;   
using Jalsatro;

namespace Jalsatro
{
    public class ClientLogEntry
    {
        public int AppSession { get; set; }
        public DateTime AppStart { get; set; }
        public DateTime ClientTime { get; set; }
        public int EntryType { get; set; }
    }

    public class ClientLog
    {
        public static T CreateEntry<T>() where T: ClientLogEntry, new()
        {
            var startTime = System.Diagnostics.Process.GetCurrentProcess().StartTime;
            var e = new T() 
            {
                AppSession = LogHelper.SessionId,
                ClientTime = DateTime.Now,
                AppStart = startTime
            };
            return e;
        }

    }

    public class MissingSampleLogEntry : ClientLogEntry
    {
        public MissingSampleLogEntry()
        {
            // Type code 1 marks this entry kind; CreateEntry leaves EntryType untouched.
            this.EntryType = 1;
        }

        public List<string> Files { get; set; }
        public List<string> AvailableDrives { get; set; }
        public string ProjectFile { get; set; }
        public int TotalDependencies { get; set; }
        public string JalsatroPath { get; set; }
        public string JalsatroUserPath { get; set; }
    }
}
