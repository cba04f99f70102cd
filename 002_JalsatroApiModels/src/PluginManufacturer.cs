/*
 * The maker of a plugin, nested in PluginLeasePlugin: id, AU developer code, name, description,
 * logo and link fields.
 */
using System;

namespace Jalsatro.Api.Models
{
  [Serializable]
  public class PluginManufacturer
  {
    public int Id                                 { get; set; }
    /// <summary>
    /// Au_Dev_code keeps its mixed casing because the property name is what the serializer matches.
    /// </summary>
    public string Au_Dev_code                     { get; set; }
    public string Name                            { get; set; }
    public string Description                     { get; set; }
    public string Logo_Url                        { get; set; }
    public string Canonical_Url                   { get; set; }
    public string Canonical_Path                  { get; set; }
    public string Vanity_Name                     { get; set; }
    public string Url                             { get; set; }
  }
}
