/*
 * Input for a new survey: name, device serial and free notes.
 */
namespace LANLAVIO.DataCore.Resources.DXmic
{
  public class SurveyCreation
  {
    public string Name { get; set; }
    public string DeviceSerial { get; set; }
    public string Notes { get; set; }
  }
}
