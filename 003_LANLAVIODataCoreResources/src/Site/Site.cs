/*
 * Extends SiteBase with an id, optional logger id, and a set of account associations.
 */
using System.Collections.Generic;

namespace LANLAVIO.DataCore.Resources.Site
{
  public class Site : SiteBase
  {
    public int Id { get; set; }
    public int? LoggerId { get; set; }
    public HashSet<Association> AssociationList { get; set; } = new HashSet<Association>();
  }
}
