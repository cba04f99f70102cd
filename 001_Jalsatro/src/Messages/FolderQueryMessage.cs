using System;

namespace Jalsatro.Messages
{
    /// <summary>
    /// Asks the user to choose a folder, starting at CurrentFolder; the choice goes to OnFolderChosen.
    /// </summary>
    public class FolderQueryMessage
    {
        public FolderQueryMessage(Action<string> onFolderChosen, string currentFolder)
        {
            OnFolderChosen = onFolderChosen;
            CurrentFolder = currentFolder;
        }

        public Action<string> OnFolderChosen { get; }

        public string CurrentFolder { get; }

        public string Warning { get; set; }
    }
}
