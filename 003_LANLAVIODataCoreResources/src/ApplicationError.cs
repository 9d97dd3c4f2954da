using System;
using System.Collections.Generic;

namespace LANLAVIO.DataCore.Resources
{
  /// <summary>
  /// Value type for an error code and status text. Two errors count as equal when both code and
  /// status match.
  /// </summary>
  public class ApplicationError : IEquatable<ApplicationError>
  {
    public const ushort UNKNOWN_ERROR_CODE = 0;
    public const ushort CLIENT_ERROR_CODE = 1;

    /// <summary>
    /// Shared fallback instance for errors that carry no specific code.
    /// </summary>
    public static readonly ApplicationError Default = new ApplicationError(UNKNOWN_ERROR_CODE, "An unknown error occurred");
    public ApplicationError(ushort errorCode, string status)
    {
      this.ErrorCode = errorCode;
      this.Status = status;
    }
    public ushort ErrorCode { get; }
    public string Status { get; }

    public override string ToString()
    {
      return $"{ErrorCode} - {Status}";
    }

    // Define the is equal to method.
    public override bool Equals(Object obj)
    {
      var other = obj as ApplicationError;
      // A null or non-ApplicationError argument yields false, never an exception.
      return !ReferenceEquals(other, null) && this.Equals(other);
    }

    // Define the is equal to method.
    public bool Equals(ApplicationError other)
    {
      return !ReferenceEquals(other, null) && this.ErrorCode == other.ErrorCode && this.Status == other.Status;
    }

    // If Equals() returns true for a pair of objects
    // then GetHashCode() must return the same value for these objects.
    public override int GetHashCode()
    {
      // The hash combines the same two fields Equals compares, so equal errors hash alike.
      var hashCode = 438014183;
      hashCode = hashCode * -1521134295 + ErrorCode.GetHashCode();
      hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Status);
      return hashCode;
    }

    // Standard == and != operators.
    public static bool operator ==(ApplicationError left, ApplicationError right)
    {
      // Two null operands compare equal; a null left operand never reaches Equals.
      if (ReferenceEquals(left, null))
        return ReferenceEquals(right, null);
      return left.Equals(right);
    }

    public static bool operator !=(ApplicationError left, ApplicationError right)
    {
      return !(left == right);
    }
  }
}
