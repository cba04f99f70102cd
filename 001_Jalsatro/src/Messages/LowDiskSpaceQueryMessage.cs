using System;
using Jalsatro.Interfaces;

namespace Jalsatro.Messages
{
    /// <summary>
    /// Asks the user to free disk space for the download process that sent it.
    /// </summary>
    public class LowDiskSpaceQueryMessage : GenericQueryMessage
    {
        public LowDiskSpaceQueryMessage(Action<bool> completionAction, string message, ICompositeProcess process)
            : base(completionAction, message)
        {
            Process = process;
        }

        public ICompositeProcess Process { get; }

        public long SpaceNeeded { get; set; }

        public string ProjectName { get; set; }
    }
}
