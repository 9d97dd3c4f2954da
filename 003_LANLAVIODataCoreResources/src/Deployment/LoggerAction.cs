namespace LANLAVIO.DataCore.Resources.Deployment
{
  /// <summary>
  /// Values are the default integers 0, 1, 2 and 3, in this order.
  /// </summary>
  public enum LoggerAction { MoveToDummySite, RemoveFromSite, Install, LiftAndReinstall }
}
