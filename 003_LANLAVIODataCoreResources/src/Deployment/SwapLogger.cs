/*
 * One logger in a swap: id, Sms string, and LoggerAction to apply.
 */
namespace LANLAVIO.DataCore.Resources.Deployment
{
  public class SwapLogger
  {
    public int Id { get; set; }
    public string Sms { get; set; }
    public LoggerAction Action { get; set; }
  }
}
