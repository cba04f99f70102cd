/*
 * Passes protocol URLs between processes through files in a Message folder under the temp path.
 * WriteProtocolMessage writes a URL to a GUID-named file and then renames it with the .smsg
 * extension. ReadMessages handles the files already waiting and starts a watcher filtered on that
 * extension; its add and rename notifications trigger a read after a one-second delay. ReadMessage
 * deletes each file once read and parses the URL into either a Sample hash or a project and
 * revision pair, which it broadcasts through the mediator. Suspend and Dispose both stop watching.
 */
using System.Linq;
using log4net;
using System;
using System.IO;
using Jalsatro.Api.Models;
using Jalsatro.Extensions;
using Jalsatro.Interfaces;
using System.Threading.Tasks;

namespace Jalsatro.WinClient.Business
{
    public class MessageProcessor : IDisposable
    {
        private const string MessageExtension = ".smsg";
        private static ILog Log = LogManager.GetLogger("MessageProcessor");

        IFileSystemWatcher _watcher;

        private string _messageFolder;
        public string MessageFolder
        {
            get
            {
                if (_messageFolder == null)
                {
                    _messageFolder = Path.Combine(Path.GetTempPath(), "Message");
                    _messageFolder.EnsureDirectoryExists();
                }
                return _messageFolder;
            }
        }

        /// <summary>
        /// The text is written under a name without the extension and only then renamed, so a file
        /// matching *.smsg is complete when it appears. That rename is also why the watcher listens
        /// for renames.
        /// </summary>
        public void WriteProtocolMessage(string messageUrl)
        {
            var tempFile = Path.Combine(this.MessageFolder, Guid.NewGuid().ToString());
            File.WriteAllText(tempFile, messageUrl);
            File.Move(tempFile, tempFile + MessageExtension);
        }

        /// <summary>
        /// The existing files are listed before the watcher starts and are then read one by one;
        /// files added later reach ReadMessage through the watcher.
        /// </summary>
        public async void ReadMessages()
        {
            var messges = Directory.GetFiles(this.MessageFolder, "*.smsg");

            StartFileWatching();

            foreach (var message in messges)
            {
                ReadMessage(message);
            }
        }

        public void Suspend()
        {
            if (_watcher != null)
            {
                _watcher.Dispose();
                _watcher = null;
            }
        }

        void StartFileWatching()
        {
            _watcher = new LocalFileSystemWatcher()
            {
                FileFilter = "*" + MessageExtension
            };

            _watcher.OnFileAdded += MessageAdded;
            _watcher.OnFileRenamed += MessageAdded;
            _watcher.WatchDirectory(MessageFolder);
        }

        private async void MessageAdded(FileWatchingNotification n)
        {
            if (n == null) return;

            //wait a brief period to make sure the file is not in use
            await Task.Delay(1000);

            //call the reader method
            ReadMessage(n.FilePath);
        }

        async void ReadMessage(string file)
        {
            try
            {

                var url = File.ReadAllText(file);

                File.Delete(file);


                var segments = url.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);

                var offset = 0;
                if (segments.Length == 5 &&
                    segments.ElementAtOrDefault(1) == "open")
                {
                  offset = 2;
                }    

                if (segments.Length == 3 && segments[1] == "sample_dl")
                {
                    var sample = new Sample()
                    {
                        File_Hash = segments[2].Replace("?hash=", "")
                    };

                    MediatorFactory.GetMediator().BroadcastMessage<Sample>(sample);
                }
                else
                {
                    var projectUuidPart = segments.ElementAtOrDefault(1 + offset);

                    Guid projectUuid;
                    if (projectUuidPart == null || !Guid.TryParse(projectUuidPart, out projectUuid))
                        return;

                    var revisionUuidPart = segments.ElementAtOrDefault(2 + offset);
                    Guid revisionUuid;
                    if (revisionUuidPart == null || !Guid.TryParse(revisionUuidPart, out revisionUuid))
                        return;

                    // ProjectInfo is broadcast even when no local project is known; Path is then
                    // null and ProjectType is 0.
                    var projectsBusiness = CommonServiceLocator.ServiceLocator.Current.GetInstance<ProjectsBusiness>();
                    var localProject = projectsBusiness.GetProjectData(projectUuid);

                    //we have our project uuid, revision uuid and project file path
                    var project = new ProjectInfo()
                    {
                        ProjectUuid = projectUuid,
                        RevisionUuid = revisionUuid,
                        Path = localProject == null ? null : localProject.FilePath,
                        ProjectType = localProject == null ? 0 : localProject.ProjectType
                    };

                    LogHelper.AppEventDetail(Log, "Sending project from message {0} at {1}", projectUuid, project.Path);
                    MediatorFactory.GetMediator().BroadcastMessage<ProjectInfo>(project);
                }
            }
            catch (Exception ex)
            {
                LogHelper.ExceptionHandled(Log, "Message Read", ex);
            }
        }

        public void Dispose()
        {
            if (_watcher != null)
            {
                _watcher.Dispose();
                _watcher = null;
            }
        }
    }
}
