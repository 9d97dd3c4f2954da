/*
 * Server status reply carrying only a version string.
 */
namespace LANLAVIO.DataCore.Resources.Status
{
  public class ServerStatus
  {
    public string Version { get; set; }
  }
}
