/*
 * Wraps the list of leases returned by GetPluginLeasesAsync.
 */
using System;
using System.Collections.Generic;

namespace Jalsatro.Api.Models
{
  [Serializable]
  public class PluginLeases
  {
    public List<PluginLease> Plugin_Leases { get; set; }
  } 
}
