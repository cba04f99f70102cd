/*
 * Holds the updater URL returned for one plugin version.
 */
using System;

namespace Jalsatro.Api.Models
{
  [Serializable]
  public class PluginUpdaterUrl
  {
    public string Updater_url { get; set; }
  }
}
