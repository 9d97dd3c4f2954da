/*
 * Private constructor blocks outside instances; a static Null field is exposed instead.
 */
namespace LANLAVIO.DataCore.Resources.DXmic
{
  public class MeasurementValuesResult
  {
    public static MeasurementValuesResult Null;

    private MeasurementValuesResult()
    {

    }
  }
}
