/*
 * Site in a deployment: its id and free-text notes.
 */
namespace LANLAVIO.DataCore.Resources.PCorr
{
  public class DeploymentSite
  {
    public int Id { get; set; }
    public string Notes { get; set; }
  }
}
