/*
 * Logger in a deployment: its id and GSM number as text.
 */
namespace LANLAVIO.DataCore.Resources.PCorr
{
  public class DeploymentLogger
  {
    public int Id { get; set; }
    public string LoggerGsmNumber { get; set; }
  }
}
