/*
 * Holds a plugin's identifier and download address as serializable process data; the constructor
 * runs the base Initialize only when asked.
 */
using System;
using System.Runtime.Serialization;
using Jalsatro.Commands;

namespace Jalsatro.WinClient.Business.Processes
{
    [Serializable]
    [DataContract]
    public class DownloadPluginData : ProcessData
    {
        public DownloadPluginData( bool initialize )
        {
            if( initialize )
            {
                this.Initialize( );
            }
        }
        public Guid PluginUuid { get; set; }
        public Uri PluginUri { get; set; }
    }
}
