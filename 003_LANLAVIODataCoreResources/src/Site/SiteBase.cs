/*
 * Site identifier, address and coordinates as strings, reused by Site and SiteCreation.
 */
namespace LANLAVIO.DataCore.Resources.Site
{
    public class SiteBase
    {
      public string SiteId { get; set; }
      public string Address { get; set; }
      public string LatEast { get; set; }
      public string LongNorth { get; set; }
    }
}
