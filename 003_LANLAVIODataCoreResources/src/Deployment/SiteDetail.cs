using System;

namespace LANLAVIO.DataCore.Resources.Deployment
{
  /// <summary>
  /// A site as the server holds it after a swap, with the logger now on it.
  /// </summary>
  public class SiteDetail
  {
    public int SiteId { get; set; }
    public string Name { get; set; }
    public int OwnerId { get; set; }
    public string Address { get; set; }
    public decimal Latitude { get; set; }
    public decimal Longitude { get; set; }
    public string Notes { get; set; }
    public int LoggerId { get; set; }
    public string Sms { get; set; }
    public DateTime LastCallIn { get; set; }
  }
}
