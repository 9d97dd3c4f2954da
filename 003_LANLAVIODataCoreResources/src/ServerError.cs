/*
 * Error info; ShowRequestId is true only when RequestId is non-empty.
 */
using System;

namespace LANLAVIO.DataCore.Resources
{
  public class ServerError
  {
    public string RequestId { get; set; }
    public bool ShowRequestId => !String.IsNullOrEmpty(RequestId);
  }
}
