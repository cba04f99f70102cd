using System;

namespace Jalsatro.Messages
{
    /// <summary>
    /// A yes/no question for the user; the answer is handed to CompletionAction.
    /// </summary>
    public class GenericQueryMessage
    {
        public GenericQueryMessage(Action<bool> completionAction, string message)
        {
            CompletionAction = completionAction;
            Message = message;
        }

        public Action<bool> CompletionAction { get; }

        public string Message { get; }
    }
}
