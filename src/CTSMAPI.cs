using System.Runtime.Serialization;
using MinoTia.HL7.ITS;

namespace MinoTia.EVS.CTSMAPI
{
  /// <summary>
  /// A value set and the code references that build it.
  /// </summary>
  [DataContract]
  public class ValueSetDescriptor
  {
    [DataMember] public ST ValueSet_id;
  }

  [DataContract]
  public class ValueSetCodeReference
  {
    [DataMember] public BIN Referenced_code;
    [DataMember] public BIN Relationship_code;
    [DataMember] public BL IncludeReferencedCode;
    [DataMember] public BL LeafOnly;
    [DataMember] public BL DirectChildrenOnly;
  }
}
