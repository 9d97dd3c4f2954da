/*
 * Minimal account record pairing a numeric id with a display name.
 */
namespace LANLAVIO.DataCore.Resources.Accounts
{
  public class Account
  {
    public int Id { get; set; }
    public string Name { get; set; }
  }
}
