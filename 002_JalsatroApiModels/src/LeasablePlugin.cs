/*
 * A plugin offered for lease: its ids, seller code, name, full and installment prices, installment
 * count and trial length in days. The underscored property names follow the wire fields, so
 * renaming one changes which field it binds to.
 */
using System;

namespace Jalsatro.Api.Models
{
  [Serializable]
  public class LeasablePlugin
  {
    public Guid Uuid                              { get; set; }
    public int Plugin_Description_Id              { get; set; }
    public string Plugin_Seller_Code              { get; set; }
    public string Name                            { get; set; }
    public int Full_Price                         { get; set; }
    public int Installment_Price                  { get; set; }
    public int Total_Installments                 { get; set; }
    public int Trial_Period_Days                  { get; set; }
  }
}
