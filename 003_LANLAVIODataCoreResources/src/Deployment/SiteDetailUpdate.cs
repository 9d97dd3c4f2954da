namespace LANLAVIO.DataCore.Resources.Deployment
{
  /// <summary>
  /// Site details to change on the server along with a swap.
  /// </summary>
  public class SiteDetailUpdate
  {
    public string Name { get; set; }
    public string Address { get; set; }
    public decimal Latitude { get; set; }
    public decimal Longitude { get; set; }
    public string Notes { get; set; }
  }
}
