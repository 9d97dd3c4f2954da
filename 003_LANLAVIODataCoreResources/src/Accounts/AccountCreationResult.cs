/*
 * Returned after account creation, carrying only the new account's id.
 */
namespace LANLAVIO.DataCore.Resources.Accounts
{
  public class AccountCreationResult
  {
    public int AccountId { get; set; }
  }
}
