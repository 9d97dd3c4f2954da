using System;

namespace LANLAVIO.DataCore.Resources.DXmic
{
  public class MeasurementValue
  {
    /// <summary>
    /// One measured value of a survey, taken at Time.
    /// </summary>
    public DateTime Time { get; set; }
    public double Value { get; set; }
  }
}
