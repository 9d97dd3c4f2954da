/*
 * Logger reference in a recording upload, carrying only its id.
 */
namespace LANLAVIO.DataCore.Resources.Recording
{
  public class RecordingLogger
  {
    public int Id { get; set; }
  }
}
