/*
 * Credentials sent to log in: a user name and a password.
 */
namespace LANLAVIO.DataCore.Resources.Authentication
{
  public class LoginRequest
  {
    public string Username { get; set; }
    public string Password { get; set; }
  }

}
