/*
 * A full catalog record for the plugin behind a lease: ids, AU code, types, names, links,
 * description text, tags, media URLs, purchase and kind flags, price, manufacturer, vanity name
 * and URL.
 */
using System;
using System.Collections.Generic;

namespace Jalsatro.Api.Models
{
  [Serializable]
  public class PluginLeasePlugin
  {
    /// <summary>
    /// The underscored names follow the wire field names exactly, including their mixed casing, so
    /// renaming a property changes which field it binds to.
    /// </summary>
    public int Id                                 { get; set; }
    public int Canonical_Id                       { get; set; }
    public int Major_Version_Id                   { get; set; }
    public string Au_Code                         { get; set; }
    /// <summary>
    /// Types, Aliases and Hashtags are lists and stay null when unset, while Tags is a single
    /// string.
    /// </summary>
    public List<string> Types                     { get; set; }
    public string Name                            { get; set; }
    public string Generic_Name                    { get; set; }
    public string Display_Name                    { get; set; }
    public string Canonical_url                   { get; set; }
    public string Canonical_Path                  { get; set; }
    public List<string> Aliases                   { get; set; }
    public string Description                     { get; set; }
    public string Tags                            { get; set; }
    public List<string> Hashtags                  { get; set; }
    public string Screenshot_Url                  { get; set; }
    public string Thumbnail_Url                   { get; set; }
    public string Background_Url                  { get; set; }
    public string Retail_Url                      { get; set; }
    /// <summary>
    /// These flags default to false when the field is absent.
    /// </summary>
    public bool Is_Purchasable                    { get; set; }
    public int Price                              { get; set; }
    public bool Is_Featured                       { get; set; }
    public bool Is_Free                           { get; set; }
    public bool Is_Native                         { get; set; }
    public bool Is_Instrument                     { get; set; }
    /// <summary>
    /// Manufacturer is a nested PluginManufacturer record and stays null until something sets it.
    /// </summary>
    public PluginManufacturer Manufacturer        { get; set; }
    public string Vanity_Name                     { get; set; }
    public string Url                             { get; set; }
  }
}
