/*
 * A license string with its period start and end, a paid-off flag and the plugin name, as returned
 * by GetPluginLeaseLicenseAsync.
 */
using System;

namespace Jalsatro.Api.Models
{
  [Serializable]
  public class PluginLicense
  {
    public string License               { get; set; }
    public DateTime Period_Start_At     { get; set; }
    public DateTime Period_End_At       { get; set; }
    public bool Paid_Off                { get; set; }
    public string Plugin_Name           { get; set; } 
  }
}
