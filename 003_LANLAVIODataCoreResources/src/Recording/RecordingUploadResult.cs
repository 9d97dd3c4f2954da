/*
 * Recording upload reply: the recording id and a status text.
 */
namespace LANLAVIO.DataCore.Resources.Recording
{
  public class RecordingUploadResult
  {
    public int RecId { get; set; }
    public string Status { get; set; }
  }
}
