/*
 * Base for transfer-list items that belong to a project process. It keeps the process in its typed
 * composite form so it can reach the project data. It reports that project's UUID, or null when
 * the process or its data is absent.
 */
using Jalsatro.Commands;
using Jalsatro.WinClient.Business;
using Jalsatro.WinClient.Business.Processes;

namespace Jalsatro.WinClient.ViewModels
{
    public abstract class TransferProjectItemViewModelBase<T> : TransferItemViewModelBase, ITransferProjectItem where T : ProcessData
    {
        private readonly CompositeProcessBase<T> _projectProcess;
        protected TransferProjectItemViewModelBase(CompositeProcessBase<T> process) : base(process)
        {
            _projectProcess = process;
        }

        /// <summary>
        /// Any exception while reading the project data is logged and turned into null, so callers
        /// only ever see a UUID or null.
        /// </summary>
        public virtual System.Guid? ProjectUuid
        {
            get
            {
                try
                {
                    var projectProcess = _projectProcess;
                    LocalProject projectData = projectProcess?.ProjectData;
                    var projectUuid = projectData?.ProjectUuid ?? (System.Guid?)null;
                    return projectUuid;
                }
                catch (System.Exception ex)
                {
                    LogHelper.ExceptionHandled(Log, "Transfer Project ID", ex);
                    return null;
                }
            }
        }
    }
}
