using System.Collections.Generic;

namespace LANLAVIO.DataCore.Resources.Site
{
  public class SiteCreation
  {
    public SiteBase SiteInfo { get; set; }
    /// <summary>
    /// Defaults to a copy of Channel.DefaultChannels, so a change to one site's list leaves the
    /// defaults as they are.
    /// </summary>
    public HashSet<Channel> ChannelList { get; set; } = new HashSet<Channel>(Channel.DefaultChannels);
    public HashSet<Association> AssociationList { get; set; } = new HashSet<Association>();
  }
}
