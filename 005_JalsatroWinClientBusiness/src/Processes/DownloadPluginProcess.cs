/*
 * Downloads a plugin installer to the temp folder, runs it, waits for it to exit, and reports
 * download progress through the current execution stage. DoWorkAsync clears Status, opens a stage,
 * creates the cancellation source shared with RunDownloadCommand, checks disk space and then hands
 * off to the download. Progress events from the download operation update the stage until Status
 * gets a value.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Jalsatro.Commands;
using Jalsatro.Interfaces;
using CommonServiceLocator;

namespace Jalsatro.WinClient.Business.Processes
{
    public class DownloadPluginProcess : CompositeProcessBase<DownloadPluginData>
    {
        private IProcessStarter _processStarter;

        /// <summary>
        /// Resolved from the service locator on first access and cached after that.
        /// </summary>
        public IProcessStarter ProcessStarter
        {
            get
            {
                if (_processStarter == null)
                {
                    _processStarter = ServiceLocator.Current.GetInstance<IProcessStarter>();
                }
                return _processStarter;
            }
        }

        public DownloadPluginProcess( DownloadPluginData data )
            : base( data )
        { }

        protected override async Task<bool> DoWorkAsync()
        {
            LogHelper.AppEventDetail( Log, "Starting download for {0} {1}", Data.PluginUuid, PluginName );

            // reset the flag so if we were told to stop pulling the plug, we don't fail next time that they ask to download.
            Status = null;
            BeginExecutionStage( "Downloading Plugin", false, false );
            _cancel = new CancellationTokenSource();

            // If the disk space check returns false, the work stops. If the check throws, the
            // error is only logged and the download still goes ahead.
            try
            {
                if (!await CheckAvailableDiskSpaceAsync()) return false;
            }
            catch (Exception e)
            {
                LogHelper.ExceptionHandled(Log, "Disk space check.", e);
            }

            var downloadStatus = await RunDownloadCommand( Data.PluginUri, _cancel );

            // This also catches the case where RunDownloadCommand cancelled the token itself after
            // an Expired result, so that result is recorded as Expired.
            if( _cancel.IsCancellationRequested ) 
            {
                Status = CompletionStatus.Expired;
                return false;
            }

            return downloadStatus == CompletionStatus.Completed;
        }

        public override void Cleanup()
        {
        }

        public string PluginName { get; set; }

        private DownloadOperation operation;

        protected virtual async Task<CompletionStatus> RunDownloadCommand(Uri pluginUrl, CancellationTokenSource cancel)
        {
            var resultStatus = CompletionStatus.Failed;
            try
            {
                // The local file name is fixed, so each download writes to the same temp path.
                operation = new DownloadOperation
                {
                    Url = pluginUrl.AbsoluteUri,
                    LocalPath = Path.Combine( Path.GetTempPath(), "PluginInstaller.exe" )
                };
                operation.ProgressChanged += Operation_ProgressChanged;
                DownloadOperationResult result = await OperationExecutionEngine.RunDownload( operation, cancel.Token, PriorityId );

                if( result != null )
                {
                    try
                    {
                        if( result.Status == CompletionStatus.Completed )
                        {
                            // The installer is started on a thread pool thread, and this waits for
                            // it to exit, so the download only finishes once installation ends.
                            var id = await Task.Run( ( ) =>
                                ProcessStarter.StartProcess( result.DownloadedFile.Path ) );
                            using( Process p = Process.GetProcessById( id ) )
                            {
                                p.WaitForExit( );
                            }
                        }
                    }
                    catch( Exception e )
                    {
                        // If the installer fails to start or cannot be waited on, a MissingPlugin
                        // message is broadcast. The status still comes from the download result.
                        LogHelper.ExceptionHandled(Log, e);
                        MediatorFactory.GetMediator().BroadcastMessage("MissingPlugin", result.DownloadedFile.Path);
                    }
                    resultStatus = result.Status;
                }

                // Because Expired is never Completed, this fires only on an Expired result whose
                // token is not yet cancelled.
                if( resultStatus != CompletionStatus.Completed && resultStatus == CompletionStatus.Expired && !cancel.IsCancellationRequested )
                {
                    cancel.Cancel( );
                }
            }
            catch( Exception e )
            {
                LogHelper.ExceptionHandled(Log, e);
                resultStatus = CompletionStatus.Failed;
            }

            return resultStatus;
        }

        private void Operation_ProgressChanged( ) 
        {
            // Once Status is set, for example to Expired, later progress events are ignored.
            if( this.Status.HasValue ) return;

            lock( _progressLock )
            {
                double percent = 0.0;
                double speed = -1;
                // If reading the byte counts fails, percent stays 0 and speed stays -1, so nothing
                // changes. For example, 25 of 100 bytes gives 0.25.
                try 
                {
                    var bytes = operation.CompletedBytes;

                    speed = AddDataRateSample( operation.CompletedBytes );
                    percent = bytes / ( double)operation.TotalBytes;
                }
                catch {}

                // Progress only ever increases. The rate is updated only together with a higher
                // percentage.
                if( percent > CurrentStage.ProgressPercentage )
                {
                    CurrentStage.ProgressPercentage = percent;

                    if( speed > 0 )
                        this.CurrentStage.ByteTransferRate = speed;
                }
            }

            UpdateProgress( double.NaN );
        }
    }
}
