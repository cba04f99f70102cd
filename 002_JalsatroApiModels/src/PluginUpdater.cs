/*
 * Lists the version strings returned by GetPluginLeaseUpdaters; the list stays null until
 * something assigns it.
 */
using System;
using System.Collections.Generic;

namespace Jalsatro.Api.Models
{
    [Serializable]
    public class PluginUpdater
    {
      public List<string>  Versions {get; set;}
    }
}
