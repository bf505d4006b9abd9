-- The tables that the bulk loader writes, with the columns of the DataTables that CTSEditBulk.cs builds.
CREATE TABLE concept (
  codingSchemeName nvarchar(100),
  conceptCode nvarchar(100),
  firstVersion smallint,
  lastVersion smallint,
  isActive smallint,
  conceptStatus nvarchar(100),
  isAnonymous smallint,
  entityDescription nvarchar(4000)
);

CREATE TABLE conceptProperty (
  codingSchemeName nvarchar(100),
  conceptCode nvarchar(100),
  propertyId nvarchar(100),
  property nvarchar(100),
  language nvarchar(100),
  presentationFormat nvarchar(100),
  dataType nvarchar(100),
  isPreferred smallint,
  degreeOfFidelity nvarchar(100),
  matchIfNoContext smallint,
  representationalForm nvarchar(100),
  propertyValue nvarchar(4000),
  aui nvarchar(100),
  pk int
);

CREATE TABLE conceptAssociationsToConcept (
  codingSchemeName nvarchar(100),
  relationName nvarchar(100),
  association nvarchar(100),
  sourceCodingSchemeName nvarchar(100),
  sourceConceptCode nvarchar(100),
  targetCodingSchemeName nvarchar(100),
  targetConceptCode nvarchar(100),
  multiAttributesKey nvarchar(100),
  firstVersion smallint,
  lastVersion smallint,
  dir smallint
);

CREATE TABLE VOC_code_reference (
  pk int,
  usedToBuildValueSet nvarchar(100),
  referencesConceptCode nvarchar(100),
  association nvarchar(100),
  RelationName nvarchar(100),
  includeReferencedCode smallint,
  leafOnly smallint,
  directChildrenOnly smallint,
  isHeadCode smallint
);
