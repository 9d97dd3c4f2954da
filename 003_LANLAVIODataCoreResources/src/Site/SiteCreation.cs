using System.Collections.Generic;

namespace LANLAVIO.DataCore.Resources.Site
{
  public class SiteCreation
  {
    public SiteBase SiteInfo { get; set; }
    /// <summary>
    /// Defaults to the shared Channel.DefaultChannels instance, not to a copy.
    /// </summary>
    public HashSet<Channel> ChannelList { get; set; } = Channel.DefaultChannels;
    public HashSet<Association> AssociationList { get; set; } = new HashSet<Association>();
  }
}
