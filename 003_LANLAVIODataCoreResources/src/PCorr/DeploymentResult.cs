/*
 * Deployment outcome: a status code, defaulting to the completed constant 1, plus status text.
 */
namespace LANLAVIO.DataCore.Resources.PCorr
{
  public class DeploymentResult
  {
    public const int STATUS_COMPLETED = 1;
    public const int STATUS_LIFTED = 2;
    public const int STATUS_ACCEPTABLE = 3;
    public int StatusCode { get; set; } = STATUS_COMPLETED;
    public string Status { get; set; }
  }
}
