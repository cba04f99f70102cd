/*
 * One lease a user holds: prices, installments paid against the total, period and trial dates, a
 * state string, and nested leasable-plugin and plugin records.
 */
using System;

namespace Jalsatro.Api.Models
{
  [Serializable]
  public class PluginLease
  {
    public int    Full_Price                  { get; set; }
    public int    Installment_Price           { get; set; }
    public int    Installments_Paid           { get; set; }
    public string Leasable_Plugin_UUID        { get; set; }
    /// <summary>
    /// These dates are not nullable, so a missing value reads DateTime.MinValue rather than null.
    /// </summary>
    public DateTime Period_End_At             { get; set; }
    public DateTime Period_Start_At           { get; set; }
    public DateTime Trial_Start_At            { get; set; }
    public DateTime Trial_End_At              { get; set; }
    public int    Plugin_Description_Id       { get; set; }
    public string Plugin_Name                 { get; set; }
    public int    Total_Installments          { get; set; }
    /// <summary>
    /// Uuid is a string here, while LeasablePlugin.Uuid is a Guid.
    /// </summary>
    public string Uuid                        { get; set; }
    public LeasablePlugin Leasable_Plugin     { get; set; }
    public PluginLeasePlugin Plugin           { get; set; }
    public string State                       { get; set; }
  }
}
