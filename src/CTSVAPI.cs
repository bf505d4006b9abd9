/*
 * Data contracts for the concepts that InsertConcepts receives. Each description names its concept
 * by code system and code, and carries lists of properties, designations and relationships. Every
 * field is public and serialized as a DataMember.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace MinoTia.EVS.CTSVAPI
{
  /// <summary>
  /// Concepts as the service receives them: a concept, its properties, designations and relationships.
  /// </summary>
  [DataContract]
  public class ConceptId
  {
    [DataMember] public string CodeSystem_id;
    [DataMember] public string Concept_code;
  }

  [DataContract]
  public class CompleteCodedConceptDescription
  {
    [DataMember] public ConceptId Concept_id;
    [DataMember] public string ConceptStatus_code;
    [DataMember] public List<ConceptProperty> HasProperties;
    [DataMember] public List<ConceptDesignation> DesignatedBy;
    /// <summary>
    /// The tests expect a fault when a SourceFor entry names another concept as source, or a
    /// TargetOf entry names another concept as target. They also show a null SourceConcept_id here
    /// filled in with this concept.
    /// </summary>
    [DataMember] public List<ConceptRelationship> SourceFor;
    [DataMember] public List<ConceptRelationship> TargetOf;
  }

  [DataContract]
  public class ConceptProperty
  {
    [DataMember] public string Property_code;
    [DataMember] public string PropertyValue;
    [DataMember] public string Language_code;
    [DataMember] public string MimeType_code;
  }

  [DataContract]
  public class ConceptDesignation
  {
    [DataMember] public string Designation;
    [DataMember] public string Language_code;
    /// <summary>
    /// The tests show each designation stored as a textualPresentation property, with this flag
    /// written as isPreferred 1 or 0.
    /// </summary>
    [DataMember] public bool PreferredForLanguage;
  }

  [DataContract]
  public class ConceptRelationship
  {
    [DataMember] public ConceptId SourceConcept_id;
    [DataMember] public string Relationship_code;
    [DataMember] public ConceptId TargetConcept_id;
  }
}
