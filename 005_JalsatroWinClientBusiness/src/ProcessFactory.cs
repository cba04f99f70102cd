/*
 * Holds replaceable delegates that build each kind of transfer process from its data and supply
 * the upload and download state managers. The constructor installs defaults, and any delegate can
 * be reassigned afterwards; TransferManager invokes the process delegates once per transfer and
 * calls each state-manager delegate only on first use, caching the result.
 */
namespace Jalsatro.WinClient.Business
{
    using System;

    using Jalsatro.WinClient.Business.Processes;

    public class ProcessFactory
    {
        #region Public Properties

        public Func<UploadProjectData, UploadProjectProcess> GetUploadProcess { get; set; }

        public Func<DownloadProjectData, DownloadProjectProcess> GetDownloadProcess { get; set; }

        public Func<DownloadSampleCollectionData, DownloadSampleProcess> GetDownloadSampleProcess { get; set; }

        public Func<ProcessStateManager<DownloadProjectData>> GetDownloadStateManager { get; set; }

        public Func<ProcessStateManager<UploadProjectData>> GetUploadStateManager { get; set; }

        public Func<DownloadPluginData, DownloadPluginProcess> GetDownloadPluginProcess { get; set; }

        #endregion

        #region Constructors and Destructors

        public ProcessFactory()
        {
            this.GetUploadProcess = (data) => new UploadProjectProcess(data);
            this.GetDownloadProcess = (data) => new DownloadProjectProcess(data);

            // Unlike the process delegates, which construct a new object per call, these return
            // shared Instance objects.
            this.GetDownloadStateManager = () => DownloadProcessStateManager.Instance;
            this.GetUploadStateManager = () => UploadProcessStateManager.Instance;

            this.GetDownloadSampleProcess = (data) => new DownloadSampleProcess(data);
            this.GetDownloadPluginProcess = (data) => new DownloadPluginProcess(data);
        }

        #endregion
    }
}
