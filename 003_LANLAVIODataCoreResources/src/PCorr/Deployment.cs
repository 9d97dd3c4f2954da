/*
 * A deployment event tying site and logger details to a timestamp.
 */
using System;

namespace LANLAVIO.DataCore.Resources.PCorr
{
  public class Deployment
  {
    public DeploymentSite SiteInfo { get; set; }
    public DeploymentLogger LoggerInfo { get; set; }
    public DateTime Timestamp { get; set; }
  }
}
