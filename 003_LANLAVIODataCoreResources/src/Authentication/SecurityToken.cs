/*
 * Issued token string with its expiry time and owning account id.
 */
using System;

namespace LANLAVIO.DataCore.Resources.Authentication
{
  public class SecurityToken
  {
    public string Token { get; set; }
    public DateTime Expiry { get; set; }
    public int AccountId { get; set; }
  }
}
