/*
 * Channel numbers Leak 0, Noise 1, Spread 2; Unknown is -1.
 */
namespace LANLAVIO.DataCore.Resources.Site
{
  public enum ChannelNumber { Leak = 0b00000000, Noise = 0b00000001, Spread = 0b00000010, Unknown = -1 }
}
