/*
 * Internal sealed attribute type with no members beyond an empty constructor.
 */
namespace Microsoft.CodeAnalysis
{
  internal sealed class EmbeddedAttribute : System.Attribute
  {
    public EmbeddedAttribute()
    {
    }
  }
}
