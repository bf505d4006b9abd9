/*
 * Serializable fault details that let WCF clients tell failures apart. Each class is a
 * DataContract, so FaultException<T> can carry it across the wire, and CustomException pairs an
 * ExceptionType with an optional message.
 */
using System.Runtime.Serialization;

namespace MinoTia.EVS.CTSEdit
{
  /// <summary>
  /// Fault details that the service raises as typed WCF faults.
  /// </summary>
  [DataContract]
  public class NullMethodeParameterOrNoValueStored
  {
    public NullMethodeParameterOrNoValueStored(string parameterName) { ParameterName = parameterName; }
    [DataMember] public string ParameterName { get; set; }
  }

  [DataContract]
  public class UnexpectedError
  {
    public UnexpectedError(string message) { Message = message; }
    [DataMember] public string Message { get; set; }
  }

  /// <summary>
  /// Has no members. The fault's type alone signals the failure, which the tests raise with a
  /// relationship that does not belong to the concept carrying it.
  /// </summary>
  [DataContract]
  public class UnexpectedCorrespondenceBetweenValue
  {
  }

  public enum ExceptionType
  {
    ValueSetIdNullOrWhiteSpace,
    CanotWriteToDataBase
  }

  [DataContract]
  public class CustomException
  {
    /// <summary>
    /// message defaults to null, so a fault can be built from its type alone.
    /// </summary>
    public CustomException(ExceptionType type, string message = null) { Type = type; Message = message; }
    [DataMember] public ExceptionType Type { get; set; }
    [DataMember] public string Message { get; set; }
  }
}
