/*
 * Site reference in a recording upload, carrying only its id.
 */
namespace LANLAVIO.DataCore.Resources.Recording
{
  public class RecordingSite
  {
    public int Id { get; set; }
  }
}
