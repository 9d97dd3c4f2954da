/*
 * Account creation input: optional id and parent, user and account names, and created and updated
 * timestamps.
 */
using System;

namespace LANLAVIO.DataCore.Resources.Accounts
{
  public class AccountCreation
  {
    public int? Id { get; set; }
    public string AccountUserName { get; set; }
    public string AccountName { get; set; }
    public int? Parent { get; set; }
    public DateTime DateCreated { get; set; }
    public DateTime DateUpdated { get; set; }
  }
}
