namespace LANLAVIO.DataCore.Resources.Deployment
{
  /// <summary>
  /// Values are the default integers 0, 1 and 2, in this order.
  /// </summary>
  public enum LoggerAction { MoveToDummySite, RemoveFromSite, Install }
}
