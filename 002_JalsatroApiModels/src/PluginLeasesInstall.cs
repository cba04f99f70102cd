/*
 * Holds the single install URL that GetPluginLeaseUrlAsync returns.
 */
using System;

namespace Jalsatro.Api.Models
{
  [Serializable]
  public class PluginLeasesInstall
  {
    public string Url { get; set; }
  }
}
