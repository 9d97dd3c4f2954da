/*
 * Request to swap loggers at a site: current and new logger actions, site updates, and account ids
 * to link or unlink; arrays default empty, not null.
 */
using LANLAVIO.DataCore.Resources.Site;
using System;

namespace LANLAVIO.DataCore.Resources.Deployment
{
  public class SwapRequest
  {
    public DateTime SwapTime { get; set; }
    public SwapLogger CurrentLogger { get; set; }
    public SwapLogger NewLogger { get; set; }
    public SiteDetailUpdate SiteUpdate { get; set; }
    public int[] DummySiteAssociateAccounts { get; set; } = Array.Empty<int>();
    public int[] AssociateAccounts { get; set; } = Array.Empty<int>();
    public int[] DisassociateAccounts { get; set; } = Array.Empty<int>();
  }
}
