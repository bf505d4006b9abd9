using System.Runtime.Serialization;

namespace MinoTia.HL7.ITS
{
  /// <summary>
  /// HL7 data types: binary data as text, a boolean, a string.
  /// </summary>
  [DataContract]
  public class BIN
  {
    [DataMember] public string text;
  }

  [DataContract]
  public class BL
  {
    [DataMember] public bool value;
  }

  [DataContract]
  public class ST
  {
    [DataMember] public string V;
  }
}
