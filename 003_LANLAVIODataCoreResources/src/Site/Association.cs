/*
 * Links a site to one account by its account id.
 */
namespace LANLAVIO.DataCore.Resources.Site
{
  public class Association
  {
    public int AccountId { get; set; }
  }
}
