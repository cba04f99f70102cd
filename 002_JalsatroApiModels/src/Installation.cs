/*
 * Describes one machine's installation: machine and user ids, host and OS details, and lists of
 * installed DAW builds and plugins.
 */
using System;
using System.Collections.Generic;

namespace Jalsatro.Api.Models
{
  [Serializable]
  public class Installation
  {
    public string MachineId { get; set; }
    public long UserId { get; set; }
    public string GivenName { get; set; }
    public string Hostname { get; set; }
    public string Os { get; set; }
    public string OsVersion { get; set; }
    public List<DawInfo> Ableton { get; set; }
    public List<Plugin> Plugins { get; set; }
  }
}
