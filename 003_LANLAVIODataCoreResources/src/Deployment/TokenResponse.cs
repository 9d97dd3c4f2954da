/*
 * Carries an access token, its expiry as text, and account id and name.
 */
namespace LANLAVIO.DataCore.Resources.Deployment
{
  public class TokenResponse
  {
    public string AccessToken { get; set; }
    public string ExpirationDate { get; set; }
    public int AccountId { get; set; }
    public string AccountName { get; set; }
  }
}
