/*
 * Collects DataMessage readings and renders them as one line: header, reference number, marker,
 * count in hex, then each message comma-separated.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LANLAVIO.DataCore.Resources.Message
{
  public class MessageData : List<DataMessage>
  {
    const string HEADER = "**DATA**";
    const string GNET = "**gnetD431";
    public string UniqueReferenceNumber { get; set; } = "01234567890";

    public MessageData() : base(20)
    {

    }
    public override string ToString()
    {
      return $"{HEADER}{UniqueReferenceNumber}{GNET},{Count:X2},{String.Join(",", this.Select(x => x.ToString()))}";
    }

  }
}
