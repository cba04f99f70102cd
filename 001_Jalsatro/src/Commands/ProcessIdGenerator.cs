using System;

namespace Jalsatro.Commands
{
    /// <summary>
    /// Ids of process data; they are also used as file names by the process state store.
    /// </summary>
    public static class ProcessIdGenerator
    {
        public static string GetNewId(DateTime creationTime)
        {
            return creationTime.ToString(QueueManager.FullDateTimeFormat) + "-" + Guid.NewGuid().ToString("N");
        }
    }
}
