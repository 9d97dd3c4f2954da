namespace LANLAVIO.DataCore.Resources.Devices
{
  public class Logger
  {
    /// <summary>
    /// Logger id and SMS number, kept as text.
    /// </summary>
    public int Id { get; set; }
    public string Sms { get; set; }
  }
}
