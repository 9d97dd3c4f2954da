/*
 * Swap outcome holding two site details, named Moved and Updated.
 */
using LANLAVIO.DataCore.Resources.Site;

namespace LANLAVIO.DataCore.Resources.Deployment
{
  public class SwapResponse
  {
    public SiteDetail Moved { get; set; }
    public SiteDetail Updated { get; set; }
  }
}
