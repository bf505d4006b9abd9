/*
 * xUnit tests that call the service directly, and once through a WCF host, against the database
 * process started by SqlServerStandIn. One fixture instance, and so one database, is shared by
 * every test in the class. For that reason each test uses its own coding scheme or value set name
 * (S1, S2, S4, S6, S7, VS0, VS1), reads whole tables back through db.Rows, and filters by that
 * name. Rows written by one test therefore do not mix with another test's. One test also checks
 * the order of the statements that the database process logged to its output.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using MinoTia.EVS.CTSEdit;
using MinoTia.EVS.CTSMAPI;
using MinoTia.EVS.CTSVAPI;
using MinoTia.EVS.ICTSEditBulk;
using MinoTia.HL7.ITS;
using Xunit;
using Service = MinoTia.EVS.CTSEditBulk.CTSEditBulk;

public class CTSEditBulkTests : IClassFixture<SqlServerStandIn>
{
  private readonly SqlServerStandIn db;

  public CTSEditBulkTests(SqlServerStandIn db)
  {
    this.db = db;
  }

  private static ConceptId Id(string scheme, string code)
  {
    return new ConceptId { CodeSystem_id = scheme, Concept_code = code };
  }

  /// <summary>A concept with a property, one with an empty value, a designation and a relationship each way.</summary>
  private static CompleteCodedConceptDescription Concept(string scheme, string code)
  {
    return new CompleteCodedConceptDescription
    {
      Concept_id = Id(scheme, code),
      ConceptStatus_code = "active",
      HasProperties = new List<ConceptProperty>
      {
        new ConceptProperty { Property_code = "definition", PropertyValue = "value of " + code, Language_code = "en", MimeType_code = "text/html" },
        new ConceptProperty { Property_code = "comment", PropertyValue = "" }
      },
      DesignatedBy = new List<ConceptDesignation> { new ConceptDesignation { Designation = "name of " + code, Language_code = "de", PreferredForLanguage = code == "C1" } },
      SourceFor = new List<ConceptRelationship> { new ConceptRelationship { Relationship_code = "isA", TargetConcept_id = Id(scheme, "parent") } },
      TargetOf = new List<ConceptRelationship> { new ConceptRelationship { SourceConcept_id = Id(scheme, "child"), Relationship_code = "isA" } }
    };
  }

  [Fact]
  public void InsertConcepts_WritesConceptsPropertiesDesignationsAndRelationships()
  {
    // isNew is null here, and all concepts are expected to be written anyway.
    new Service().InsertConcepts(new List<CompleteCodedConceptDescription> { Concept("S1", "C1"), Concept("S1", "C2") }, null);

    DataRow[] concepts = db.Rows("concept", "codingSchemeName", "S1");
    // Rows come back in insertion order, so C1 precedes C2.
    Assert.Equal(new[] { "C1", "C2" }, concepts.Select(row => row["conceptCode"]));
    Assert.All(concepts, row => Assert.Equal("active", row["conceptStatus"]));
    // The concept contract has no description field, so this column is expected to stay null.
    Assert.All(concepts, row => Assert.Equal(DBNull.Value, row["entityDescription"]));

    DataRow[] properties = db.Rows("conceptProperty", "codingSchemeName", "S1");
    // The empty comment property is expected not to be stored. Each designation is expected as a
    // textualPresentation property in text/plain. isPreferred is 1 only for C1, because Concept
    // sets PreferredForLanguage only when the code is C1.
    Assert.Equal(new[] { "C1 definition value of C1 en text/html 1", "C1 textualPresentation name of C1 de text/plain 1",
        "C2 definition value of C2 en text/html 1", "C2 textualPresentation name of C2 de text/plain 0" },
      properties.Select(row => string.Join(" ", row["conceptCode"], row["propertyId"], row["propertyValue"], row["language"],
        row["presentationFormat"], row["isPreferred"])));

    DataRow[] relations = db.Rows("conceptAssociationsToConcept", "codingSchemeName", "S1");
    // Concept leaves SourceConcept_id null in SourceFor and TargetConcept_id null in TargetOf. The
    // expected rows show both filled with the owning concept, so each concept yields one outgoing
    // and one incoming isA row.
    Assert.Equal(new[] { "S1 C1 isA S1 parent", "S1 child isA S1 C1", "S1 C2 isA S1 parent", "S1 child isA S1 C2" },
      relations.Select(row => string.Join(" ", row["sourceCodingSchemeName"], row["sourceConceptCode"], row["association"],
        row["targetCodingSchemeName"], row["targetConceptCode"])));
    Assert.All(relations, row => Assert.Equal("Relations 0 0 1", string.Join(" ", row["relationName"], row["firstVersion"], row["lastVersion"], row["dir"])));
    // Every relationship row gets its own GUID key: 2 concepts times 2 relationships gives 4
    // distinct values.
    Assert.Equal(4, relations.Select(row => Guid.Parse((string)row["multiAttributesKey"])).Distinct().Count());
  }

  [Fact]
  public void InsertConcepts_RelationshipOfAnotherConcept_FaultsAndWritesNothing()
  {
    // This SourceFor entry names S2 other as its source while it sits in C1's list. The TargetOf
    // change below names other as the target in C2's list. Either mismatch must fault.
    CompleteCodedConceptDescription source = Concept("S2", "C1");
    source.SourceFor[0].SourceConcept_id = Id("S2", "other");
    CompleteCodedConceptDescription target = Concept("S2", "C2");
    target.TargetOf[0].TargetConcept_id = Id("S2", "other");

    // The valid C0 comes first in the list. The empty S2 table checked below therefore shows that
    // nothing was written before the bad concept was found.
    Assert.Throws<FaultException<UnexpectedCorrespondenceBetweenValue>>(() =>
      new Service().InsertConcepts(new List<CompleteCodedConceptDescription> { Concept("S2", "C0"), source }, null));
    Assert.Throws<FaultException<UnexpectedCorrespondenceBetweenValue>>(() =>
      new Service().InsertConcepts(new List<CompleteCodedConceptDescription> { target }, null));
    Assert.Empty(db.Rows("concept", "codingSchemeName", "S2"));
  }

  [Fact]
  public void InsertValueSet_CodeReferece_WritesCodeReferencesThenReExpands()
  {
    Func<string, bool, bool, bool, ValueSetCodeReference> code = (text, include, leafOnly, directChildrenOnly) => new ValueSetCodeReference
    {
      Referenced_code = new BIN { text = text },
      Relationship_code = new BIN { text = "isA" },
      IncludeReferencedCode = new BL { value = include },
      LeafOnly = new BL { value = leafOnly },
      DirectChildrenOnly = new BL { value = directChildrenOnly }
    };

    // A code longer than its column fails the copy.
    Assert.Throws<InvalidOperationException>(() => new Service().InsertValueSet_CodeReferece(new ValueSetDescriptor { ValueSet_id = new ST { V = "VS0" } },
      new List<ValueSetCodeReference> { code(new string('x', 101), true, true, false) }, null));
    // This call pairs isHeadCode true with A and false with B. The expected rows show each BL flag
    // written as 1 or 0, and the relation name as Relations.
    new Service().InsertValueSet_CodeReferece(new ValueSetDescriptor { ValueSet_id = new ST { V = "VS1" } },
      new List<ValueSetCodeReference> { code("A", true, true, false), code("B", false, false, true) }, new List<bool> { true, false });

    Assert.Equal(new[] { "A isA Relations 1 1 0 1", "B isA Relations 0 0 1 0" },
      db.Rows("VOC_code_reference", "usedToBuildValueSet", "VS1").Select(row => string.Join(" ", row["referencesConceptCode"],
        row["association"], row["RelationName"], row["includeReferencedCode"], row["leafOnly"], row["directChildrenOnly"], row["isHeadCode"])));
    // The failed copy turned the constraints on again; the value set is re-expanded only after its copy.
    int reExpanded = db.LineIndex("rpc ReExpandValueSet @VALUE_SET_ID=VS1");
    string check = "ALTER TABLE VOC_code_reference CHECK CONSTRAINT ALL";
    lock (db.Output)
      Assert.Equal(new[] { check, "ALTER TABLE VOC_code_reference NOCHECK CONSTRAINT ALL", "bulk VOC_code_reference 2 rows", check },
        db.Output.GetRange(reExpanded - 4, 4));
  }

  [Fact]
  public void BulkTableInsert_ReplacesRowsWithTheSameKeyAndKeepsTheOthers()
  {
    // Builds a fresh concept DataSet for each call. The connection is opened before
    // BulkTableInsert runs and is disposed after it returns.
    Action<string[][]> insert = rows =>
    {
      DataSet data = new DataSet();
      DataTable table = data.Tables.Add("concept");
      table.Columns.Add("codingSchemeName", typeof(string));
      table.Columns.Add("conceptCode", typeof(string));
      table.Columns.Add("conceptStatus", typeof(string));
      // The key is codingSchemeName plus conceptCode. The second insert shares K1 with the first
      // and adds K3.
      table.PrimaryKey = new[] { table.Columns[0], table.Columns[1] };
      foreach (string[] row in rows) table.Rows.Add(row);
      using (SqlConnection connection = new SqlConnection(db.ConnectionString))
      {
        connection.Open();
        new Service().BulkTableInsert(data, connection, "concept");
      }
    };

    insert(new[] { new[] { "S4", "K1", "old" }, new[] { "S4", "K2", "old" } });
    insert(new[] { new[] { "S4", "K1", "new" }, new[] { "S4", "K3", "isn't old" } });

    // The expected order has K2 before K1: the replaced K1 comes back after the row that was kept.
    Assert.Equal(new[] { "K2 old", "K1 new", "K3 isn't old" },
      db.Rows("concept", "codingSchemeName", "S4").Select(row => row["conceptCode"] + " " + row["conceptStatus"]));
  }

  [Fact]
  public void Arguments_NullOrEmpty_Fault()
  {
    Service service = new Service();
    // Null and empty concept lists both fault with the parameter fault. A null descriptor does the
    // same, while an empty ValueSet_id gets the CustomException fault typed
    // ValueSetIdNullOrWhiteSpace.
    Assert.Throws<FaultException<NullMethodeParameterOrNoValueStored>>(() => service.InsertConcepts(null, null));
    Assert.Throws<FaultException<NullMethodeParameterOrNoValueStored>>(() => service.InsertConcepts(new List<CompleteCodedConceptDescription>(), null));
    Assert.Throws<FaultException<NullMethodeParameterOrNoValueStored>>(() => service.InsertValueSet_CodeReferece(null, new List<ValueSetCodeReference>(), null));
    FaultException<CustomException> fault = Assert.Throws<FaultException<CustomException>>(() =>
      service.InsertValueSet_CodeReferece(new ValueSetDescriptor { ValueSet_id = new ST { V = "" } }, new List<ValueSetCodeReference>(), null));
    Assert.Equal(ExceptionType.ValueSetIdNullOrWhiteSpace, fault.Detail.Type);
  }

  [Fact]
  public void Constructor_WithoutConnectionsXml_TakesTheAppConfigConnectionString()
  {
    // Moved rather than deleted, so that finally can restore it for later tests that share the
    // fixture.
    File.Move(db.ConnectionsXml, db.ConnectionsXml + ".away");
    try
    {
      // The app config's connection string points where no server listens.
      Assert.Throws<SqlException>(() => new Service().InsertConcepts(new List<CompleteCodedConceptDescription> { Concept("S6", "C1") }, null));
    }
    finally
    {
      File.Move(db.ConnectionsXml + ".away", db.ConnectionsXml);
    }
  }

  [Fact]
  public void ServiceHost_CarriesCallsAndTypedFaults()
  {
    // ServicePort comes from the test config. The host gets one BasicHttpBinding endpoint at the
    // base address, and the client channel below uses the same binding.
    Uri address = new Uri("http://127.0.0.1:" + ConfigurationManager.AppSettings["ServicePort"] + "/CTSEditBulk");
    ServiceHost host = new ServiceHost(typeof(Service), address);
    host.AddServiceEndpoint(typeof(ICTSEditBulk), new BasicHttpBinding(), "");
    // Opened on a thread of its own: Mono leaves an ambient transaction on the thread that opens a host.
    Thread opening = new Thread(host.Open);
    opening.Start();
    // Join waits until Open has finished, so the calls below find the host listening.
    opening.Join();
    try
    {
      ICTSEditBulk client = new ChannelFactory<ICTSEditBulk>(new BasicHttpBinding(), new EndpointAddress(address)).CreateChannel();

      // One concept sent through the channel must appear as one S7 row. The empty list then shows
      // that the typed fault detail survives the trip back to the client.
      client.InsertConcepts(new List<CompleteCodedConceptDescription> { Concept("S7", "C1") }, new List<bool> { true });

      Assert.Single(db.Rows("concept", "codingSchemeName", "S7"));
      Assert.Throws<FaultException<NullMethodeParameterOrNoValueStored>>(() => client.InsertConcepts(new List<CompleteCodedConceptDescription>(), null));
    }
    finally
    {
      // Closed in finally, so the port is released even when an assertion fails.
      host.Close();
    }
  }
}
