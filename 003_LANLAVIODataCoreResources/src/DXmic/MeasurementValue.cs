using System;

namespace LANLAVIO.DataCore.Resources.DXmic
{
  /// <summary>
  /// One measured value of a survey, taken at Time.
  /// </summary>
  public class MeasurementValue
  {
    public DateTime Time { get; set; }
    public double Value { get; set; }
  }
}
