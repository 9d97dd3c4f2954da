/*
 * Log upload reply carrying a status text and numeric error code.
 */
namespace LANLAVIO.DataCore.Resources.Log
{
    public class LogUploadResult
    {
      public string Status { get; set; }
      public int ErrorCode { get; set; }
    }
}
