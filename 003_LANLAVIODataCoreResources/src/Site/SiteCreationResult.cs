/*
 * Result of creating a site: its numeric Id and SiteId string.
 */
namespace LANLAVIO.DataCore.Resources.Site
{
  public class SiteCreationResult
  {
    public int Id { get; set; }
    public string SiteId { get; set; }
  }
}
