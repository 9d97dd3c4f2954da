namespace LANLAVIO.DataCore.Resources.Devices
{
  /// <summary>
  /// Logger id and SMS number, kept as text.
  /// </summary>
  public class Logger
  {
    public int Id { get; set; }
    public string Sms { get; set; }
  }
}
