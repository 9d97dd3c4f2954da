using System;
using System.Collections.Generic;

namespace LANLAVIO.DataCore.Resources.Site
{
  public class Channel
  {
    public ChannelNumber ChannelNumber { get; set; }
    public string ChannelName { get; set; }
    public string ChannelType { get; set; }
    public string ChannelUnit { get; set; }
    public double LoggerCalibrationOffset { get; set; }
    /// <summary>
    /// Defaults to 1 so an unset multiplier leaves readings unscaled.
    /// </summary>
    public double LoggerCalibrationMultiplier { get; set; } = 1;
    public DateTime? LastDataTime { get; set; }
    public double? LastDataValue { get; set; }
    /// <summary>
    /// One shared set instance; SiteCreation starts from a copy of it. Changing it changes every
    /// site created afterwards. Channel does not override Equals, so the set compares by
    /// reference.
    /// </summary>
    public static HashSet<Channel> DefaultChannels { get; } = new HashSet<Channel>
    {
      new Channel { ChannelNumber = ChannelNumber.Leak, ChannelName = "Leak", ChannelType = "Leak", ChannelUnit = "state", LastDataValue = 0},
      new Channel { ChannelNumber = ChannelNumber.Noise, ChannelName = "Noise", ChannelType = "Noise", ChannelUnit = "dB" },
      new Channel { ChannelNumber = ChannelNumber.Spread, ChannelName = "Spread", ChannelType = "Spread", ChannelUnit = "dB" },
    };
  }
}
