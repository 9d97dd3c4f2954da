/*
 * Recording upload request: timestamp plus the site and logger it came from.
 */
using System;

namespace LANLAVIO.DataCore.Resources.Recording
{
  public class RecordingUpload
  {
    public DateTime Timestamp { get; set; }
    public RecordingSite SiteInfo { get; set; }
    public RecordingLogger LoggerInfo { get; set; }
  }
}
