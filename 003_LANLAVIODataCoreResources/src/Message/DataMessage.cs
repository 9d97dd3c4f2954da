/*
 * Holds one logger reading and renders it as fixed-width hex: header, low two serial bytes, leak
 * flag, level, spread, top serial byte, then timestamp.
 */
using System;

namespace LANLAVIO.DataCore.Resources.Message
{
  public class DataMessage
  {
    private const byte BYTE_MASK = 0b11111111;
    public uint LoggerSerial { get; set; }
    public bool LeakState { get; set; }
    public byte LeakLevel { get; set; }
    public byte LeakSpread { get; set; }
    public DateTime Time { get; set; }

    public override string ToString()
    {
      // Convert.ToInt32 throws OverflowException for serials above int.MaxValue.
      var serialNumber = Convert.ToInt32(LoggerSerial);
      // Serial 0x012345 gives octets 01, 23, 45.
      var serialOctet1 = (byte)(serialNumber >> 16);
      var serialOctet2 = (byte)(serialNumber >> 8 & BYTE_MASK);
      var serialOctet3 = (byte)(serialNumber & BYTE_MASK);
      var leakStateByte = LeakState ? (byte)0b00100000 : (byte)0b00000000;
      var timeMin = (byte)Time.Minute;
      var timeHour = (byte)Time.Hour;
      var timeDays = (byte)Time.Day;
      var timeMonth = (byte)Time.Month;
      // Year 2024 becomes 24, printed as hex 18.
      var timeYear = (byte)(Time.Year % 1000);
      return $"{Header}{serialOctet2:X2}{serialOctet3:X2}{leakStateByte:X2}{LeakLevel:X2}{LeakSpread:X2}{serialOctet1:X2}10" +
        $"{timeYear:X2}{timeMonth:X2}{timeDays:X2}{timeHour:X2}{timeMin:X2}";
    }
    public string Header { get; } = "D2";
  }
}
