/*
 * Private constructor stops outside creation, leaving the static Null field as the exposed value.
 */
namespace LANLAVIO.DataCore.Resources.Message
{
  public class MessageDataResult
  {
    public static MessageDataResult Null;
    private MessageDataResult()
    {
    }
  }
}
