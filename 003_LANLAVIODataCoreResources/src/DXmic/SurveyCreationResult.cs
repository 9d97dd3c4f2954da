/*
 * Returned after a survey is created, holding the new survey id.
 */
namespace LANLAVIO.DataCore.Resources.DXmic
{
  public class SurveyCreationResult
  {
    public int SurveyId { get; set; }
  }
}
