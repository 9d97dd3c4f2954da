/*
 * Private constructor keeps outside code from creating instances; only the static Null field is
 * exposed.
 */
namespace LANLAVIO.DataCore.Resources.DXmic
{
  public class RecordingResult
  {
    public static RecordingResult Null;
    private RecordingResult()
    {

    }
  }
}
