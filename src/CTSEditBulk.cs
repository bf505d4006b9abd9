/*
 * Writes coded concepts and value-set code references to SQL Server in bulk. The input objects are
 * first turned into in-memory DataTables, and each table is then passed to InsertBulk, which turns
 * off the target table's constraints, streams the rows with SqlBulkCopy, and turns the constraints
 * back on. The connection string and batch size are read once in the constructor and used by every
 * later insert. Inserting value-set code references also triggers a re-expansion of that value set
 * through the data access layer. A separate XML-based path builds a delete-then-insert SQL batch
 * for a DataSet table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MinoTia.Tracing;
using MinoTia.EVS.ICTSEditBulk;
using System.ServiceModel;
using MinoTia.EVS.CTSEdit;
using MinoTia.EVS.CTSVAPI;
using System.Xml.Serialization;
using System.Xml;
using System.IO;
using MinoTia.EVS.DAL;
using MinoTia.EVS.CTSEdit.DTO;
using MinoTia.EVS.CTSMAPI;
using System.Data;
using System.Data.SqlClient;
using MinoTia.HL7.ITS;
using Minotia.Configuration;

namespace MinoTia.EVS.CTSEditBulk
{
  /// <summary>
  /// Each public method first validates its input, builds all of its rows in memory, and only then
  /// writes them. A validation fault therefore stops the call before any row reaches the database.
  /// </summary>
  public class CTSEditBulk : ICTSEditBulk.ICTSEditBulk
  {
    /// <summary>
    /// Resolved in the constructor. It stays null when neither Connections.xml nor the config entry
    /// yields a value, and InsertConcepts then refuses to run.
    /// </summary>
    private string connectionString = null;
    /// <summary>
    /// Used as SqlBulkCopy.BatchSize. A value of 0 sends all rows in one batch, and a negative
    /// configured value makes the assignment in InsertBulk throw.
    /// </summary>
    private int bulkInsertBatchSize = 0;

    #region Constructor

    /// <summary>
    /// Entry and exit tracing wraps every method in the same way, with the exit recorded in a
    /// finally block so it also runs when an exception is thrown.
    /// </summary>
    public CTSEditBulk()
    {
      System.DateTime timestamp = DateTime.UtcNow;
      if (IWTrace.IsEntryEnabled) { IWTrace.Entry(System.Reflection.MethodInfo.GetCurrentMethod(), timestamp); }
      try
      {
        try
        {
          // A missing DatasetPath setting, a missing file or bad XML throws here, so the config
          // fallback below is used. A file that loads but has no ConnectionString element returns
          // null without throwing, and in that case the fallback is not tried.
          connectionString = GetConnectionString();
        }
        catch
        {
          try
          {
            connectionString = ConfigurationManager.ConnectionStrings["SqlClientDBConnection"].ConnectionString;
          }
          catch { connectionString = null; }
        }
        try
        {
          // A missing setting (int.Parse of null) or a non-numeric setting both fall through to
          // the default of 1000.
          bulkInsertBatchSize = int.Parse(ConfigurationManager.ServiceAppSettings["BulkInsertBatchSize"]);
        }
        catch { bulkInsertBatchSize = 1000; }
      }
      finally
      {
        if (IWTrace.IsExitEnabled)
        {
          IWTrace.Exit(System.Reflection.MethodInfo.GetCurrentMethod(), DateTime.UtcNow, timestamp);
        }
      }
    }

    #endregion

    #region ICTSEdit membes

    /// <summary>
    /// The isNew argument is not read here.
    /// </summary>
    public void InsertConcepts(List<CompleteCodedConceptDescription> concept, List<bool> isNew)
    {
      System.DateTime timestamp = DateTime.UtcNow;
      if (IWTrace.IsEntryEnabled) { IWTrace.Entry(System.Reflection.MethodBase.GetCurrentMethod(), timestamp); }
      try
      {
        // Both a null list and an empty list raise the same fault naming "concept".
        if (concept == null) throw new FaultException<NullMethodeParameterOrNoValueStored>(new NullMethodeParameterOrNoValueStored("concept"));
        if (concept.Count == 0) throw new FaultException<NullMethodeParameterOrNoValueStored>(new NullMethodeParameterOrNoValueStored("concept"));
        if (string.IsNullOrEmpty(connectionString)) throw new FaultException<UnexpectedError>(new UnexpectedError("Connection string is null or empty!"));

        #region build tables

        // build tables
        DataTable conceptTable = new DataTable("concept");
        conceptTable.Columns.Add("codingSchemeName",typeof(string));
        conceptTable.Columns.Add("conceptCode",typeof(string));
        conceptTable.Columns.Add("firstVersion",typeof(Int16));
        conceptTable.Columns.Add("lastVersion", typeof(Int16));
        conceptTable.Columns.Add("isActive", typeof(Int16));
        conceptTable.Columns.Add("conceptStatus", typeof(string));
        conceptTable.Columns.Add("isAnonymous", typeof(Int16));
        conceptTable.Columns.Add("entityDescription", typeof(string));

        // build tables
        DataTable conceptPropertyTable = new DataTable("conceptProperty");
        conceptPropertyTable.Columns.Add("codingSchemeName", typeof(string));
        conceptPropertyTable.Columns.Add("conceptCode", typeof(string));
        conceptPropertyTable.Columns.Add("propertyId", typeof(string));
        conceptPropertyTable.Columns.Add("property", typeof(string));
        conceptPropertyTable.Columns.Add("language", typeof(string));
        conceptPropertyTable.Columns.Add("presentationFormat", typeof(string));
        conceptPropertyTable.Columns.Add("dataType", typeof(string));
        conceptPropertyTable.Columns.Add("isPreferred", typeof(short));
        conceptPropertyTable.Columns.Add("degreeOfFidelity", typeof(string));
        conceptPropertyTable.Columns.Add("matchIfNoContext", typeof(Int16));
        conceptPropertyTable.Columns.Add("representationalForm", typeof(string));
        conceptPropertyTable.Columns.Add("propertyValue", typeof(string));
        conceptPropertyTable.Columns.Add("aui", typeof(string));
        conceptPropertyTable.Columns.Add("pk", typeof(int));

        DataTable conceptAssociationsTable = new DataTable("conceptAssociationsToConcept");
        conceptAssociationsTable.Columns.Add("codingSchemeName", typeof(string));
        conceptAssociationsTable.Columns.Add("relationName", typeof(string));
        conceptAssociationsTable.Columns.Add("association", typeof(string));
        conceptAssociationsTable.Columns.Add("sourceCodingSchemeName", typeof(string));
        conceptAssociationsTable.Columns.Add("sourceConceptCode", typeof(string));
        conceptAssociationsTable.Columns.Add("targetCodingSchemeName", typeof(string));
        conceptAssociationsTable.Columns.Add("targetConceptCode", typeof(string));
        conceptAssociationsTable.Columns.Add("multiAttributesKey", typeof(string));
        conceptAssociationsTable.Columns.Add("firstVersion", typeof(Int16));
        conceptAssociationsTable.Columns.Add("lastVersion", typeof(Int16));
        conceptAssociationsTable.Columns.Add("dir", typeof(Int16));
        #endregion

        #region fill table
        for (int i = 0; i < concept.Count; i++ )
        {

          //concept
          DataRow cr = conceptTable.NewRow();
          // Only code, scheme and status are set. The version, activity, anonymity and description
          // columns stay DBNull and are inserted as NULL.
          cr["conceptCode"] = concept[i].Concept_id.Concept_code;
          cr["codingSchemeName"] = concept[i].Concept_id.CodeSystem_id;
          cr["conceptStatus"] = concept[i].ConceptStatus_code;

          conceptTable.Rows.Add(cr);

          //conceptProperty
          if (concept[i].HasProperties != null && concept[i].HasProperties.Count != 0)
          {
            foreach (ConceptProperty cp in concept[i].HasProperties)
            {
              // Properties with a null or empty value are dropped, while designations below are
              // always kept. isPreferred is fixed at 1 for every property row.
              if (string.IsNullOrEmpty(cp.PropertyValue)) continue;
              DataRow pr = conceptPropertyTable.NewRow();
              pr["codingSchemeName"] = concept[i].Concept_id.CodeSystem_id;
              pr["conceptCode"] = concept[i].Concept_id.Concept_code;
              pr["propertyId"] = cp.Property_code;
              pr["property"] = cp.Property_code;
              pr["language"] = cp.Language_code;
              pr["presentationFormat"]= cp.MimeType_code;
              pr["isPreferred"]=1;
              pr["propertyValue"] = cp.PropertyValue;

              conceptPropertyTable.Rows.Add(pr);
            }
          }

          //conceptDesignation as text preperties
          if (concept[i].DesignatedBy != null && concept[i].DesignatedBy.Count != 0)
          {
            foreach (ConceptDesignation cd in concept[i].DesignatedBy)
            {
              // Each designation is stored as a "textualPresentation" property row with MIME type
              // "text/plain". Its preferred flag comes from PreferredForLanguage, so true gives 1
              // and false gives 0.
              DataRow pr = conceptPropertyTable.NewRow();
              pr["codingSchemeName"] = concept[i].Concept_id.CodeSystem_id;
              pr["conceptCode"] = concept[i].Concept_id.Concept_code;
              pr["propertyId"] = "textualPresentation";
              pr["property"] = "textualPresentation";
              pr["language"] = cd.Language_code;
              pr["presentationFormat"] = "text/plain";
              pr["isPreferred"]=(cd.PreferredForLanguage?1:0);
              pr["propertyValue"] = cd.Designation;

              conceptPropertyTable.Rows.Add(pr);
            }
          }


          //conceptAssociationsTable
          if (concept[i].SourceFor != null && concept[i].SourceFor.Count != 0)
          {
            foreach (ConceptRelationship cr2 in concept[i].SourceFor)
            {
              // The relationship's source may be omitted, in which case the current concept is
              // taken as the source. If it is given, it must name the same concept, with case
              // ignored, or the whole call faults before anything is written. TargetConcept_id is
              // read without a null check, so it must be set.
              if (cr2.SourceConcept_id != null && !IdenticalConcept(cr2.SourceConcept_id, concept[i].Concept_id))
                throw new FaultException<UnexpectedCorrespondenceBetweenValue>(new UnexpectedCorrespondenceBetweenValue());

              DataRow ca = conceptAssociationsTable.NewRow();
              ca["codingSchemeName"] = concept[i].Concept_id.CodeSystem_id;
              ca["relationName"] ="Relations";
              ca["association"] =cr2.Relationship_code;
              ca["sourceCodingSchemeName"] = concept[i].Concept_id.CodeSystem_id;
              ca["sourceConceptCode"] =concept[i].Concept_id.Concept_code;
              ca["targetCodingSchemeName"] =cr2.TargetConcept_id.CodeSystem_id;
              ca["targetConceptCode"] = cr2.TargetConcept_id.Concept_code;
              // Every association row gets a fresh GUID. Two identical relationships in the input
              // therefore produce two rows with different keys.
              ca["multiAttributesKey"] =Guid.NewGuid().ToString();
              ca["firstVersion"] = 0;
              ca["lastVersion"] = 0;
              ca["dir"] = 1;

              conceptAssociationsTable.Rows.Add(ca);
            }
          }
          if (concept[i].TargetOf != null && concept[i].TargetOf.Count != 0)
          {
            foreach (ConceptRelationship cr2 in concept[i].TargetOf)
            {
              // This mirrors the SourceFor check with the roles swapped: the current concept is
              // the target, and SourceConcept_id must be set.
              if (cr2.TargetConcept_id != null && !IdenticalConcept(cr2.TargetConcept_id, concept[i].Concept_id))
                throw new FaultException<UnexpectedCorrespondenceBetweenValue>(new UnexpectedCorrespondenceBetweenValue());

              DataRow ca = conceptAssociationsTable.NewRow();
              ca["codingSchemeName"] = concept[i].Concept_id.CodeSystem_id;
              ca["relationName"] ="Relations";
              ca["association"] =cr2.Relationship_code;
              ca["sourceCodingSchemeName"] = cr2.SourceConcept_id.CodeSystem_id;
              ca["sourceConceptCode"] =cr2.SourceConcept_id.Concept_code;
              ca["targetCodingSchemeName"] = concept[i].Concept_id.CodeSystem_id;
              ca["targetConceptCode"] = concept[i].Concept_id.Concept_code;
              ca["multiAttributesKey"] = Guid.NewGuid().ToString();
              ca["firstVersion"] = 0;
              ca["lastVersion"] = 0;
              ca["dir"] = 1;

              conceptAssociationsTable.Rows.Add(ca);
            }
          }
        }
        #endregion

        // The three tables are written one after another, each over its own connections and with
        // no shared transaction. If the property insert fails, the concept rows already written
        // stay in the database.
        InsertBulk("concept",conceptTable);
        InsertBulk("conceptProperty",conceptPropertyTable);
        InsertBulk("conceptAssociationsToConcept",conceptAssociationsTable);
      }
      finally
      {
        if (IWTrace.IsExitEnabled)
        {
          IWTrace.Exit(System.Reflection.MethodInfo.GetCurrentMethod(), DateTime.UtcNow, timestamp);
        }
      }
    }

    /// <summary>
    /// isHeadCode may be null, which makes every row 0. If it is not null, it must have at least
    /// codes.Count entries, or indexing throws.
    /// </summary>
    public void InsertValueSet_CodeReferece(ValueSetDescriptor valueSet, List<ValueSetCodeReference> codes, List<bool> isHeadCode)
    {
      System.DateTime timestamp = DateTime.UtcNow;
      if (IWTrace.IsEntryEnabled) { IWTrace.Entry(System.Reflection.MethodBase.GetCurrentMethod(), timestamp); }
      try
      {
        // An empty codes list is allowed. No rows are inserted, but the value set is still
        // re-expanded.
        if (valueSet == null || codes == null) throw new FaultException<NullMethodeParameterOrNoValueStored>(new NullMethodeParameterOrNoValueStored(""));
        if (IsValueSetNullOrEmpty(valueSet)) throw new FaultException<CustomException>(new CustomException(ExceptionType.ValueSetIdNullOrWhiteSpace, null));

        DataTable dt = new DataTable("VOC_code_reference");
        // The pk column is never filled, so every row carries NULL in that position.
        dt.Columns.Add("pk", typeof(int));
        dt.Columns.Add("usedToBuildValueSet", typeof(string));
        dt.Columns.Add("referencesConceptCode", typeof(string));
        dt.Columns.Add("association", typeof(string));
        dt.Columns.Add("RelationName", typeof(string));
        dt.Columns.Add("includeReferencedCode", typeof(short));
        dt.Columns.Add("leafOnly", typeof(short));
        dt.Columns.Add("directChildrenOnly", typeof(short));
        dt.Columns.Add("isHeadCode", typeof(short));

        for (int i=0;i<codes.Count;i++)
        {
          DataRow dr = dt.NewRow();
          dr["usedToBuildValueSet"] = valueSet.ValueSet_id.V;
          dr["referencesConceptCode"] = codes[i].Referenced_code.text;
          dr["association"]=codes[i].Relationship_code.text;
          dr["RelationName"] = "Relations";
          // IncludeReferencedCode, LeafOnly and DirectChildrenOnly are dereferenced for each code,
          // so each must be present. For example, LeafOnly true gives 1 and false gives 0.
          dr["includeReferencedCode"]=(codes[i].IncludeReferencedCode.value?1:0);
          dr["leafOnly"]=(codes[i].LeafOnly.value?1:0);
          dr["directChildrenOnly"]=(codes[i].DirectChildrenOnly.value?1:0);
          dr["isHeadCode"]=(isHeadCode != null && isHeadCode[i]?1:0);

          dt.Rows.Add(dr);
        }
        InsertBulk("VOC_code_reference", dt);
        // Re-expansion runs only after the bulk insert succeeds, so the expansion sees the new
        // references.
        ReExpandValueSet(valueSet.ValueSet_id.V);
      }
      finally
      {
        if (IWTrace.IsExitEnabled)
        {
          IWTrace.Exit(System.Reflection.MethodInfo.GetCurrentMethod(), DateTime.UtcNow, timestamp);
        }
      }
    }
    #endregion

    #region private functions

    /// <summary>
    /// Sends a single VALUE_SET row carrying only the id to CodingSystemsDAL.UpdateData.
    /// </summary>
    private void ReExpandValueSet(string valueSetId) 
    {
      System.DateTime timestamp = DateTime.UtcNow;
      if (IWTrace.IsEntryEnabled) { IWTrace.Entry(System.Reflection.MethodInfo.GetCurrentMethod(), timestamp); }
      try
      {
        if (string.IsNullOrEmpty(valueSetId)) throw new FaultException<NullMethodeParameterOrNoValueStored>(new NullMethodeParameterOrNoValueStored("valueSetId"));

        DTOReExpandValueSet dto = new DTOReExpandValueSet();
        DTOReExpandValueSet.VALUE_SETRow dtor = dto.VALUE_SET.NewVALUE_SETRow();
        dtor.VALUE_SET_ID = valueSetId;

        dto.VALUE_SET.AddVALUE_SETRow(dtor);
        // AcceptChanges moves the new row from Added to Unchanged. SetModified, which requires an
        // Unchanged row, then marks it Modified, so the row reaches UpdateData as a changed row
        // rather than a new one.
        dto.AcceptChanges();
        dtor.SetModified();


        try
        {
          CodingSystemsDAL.UpdateData(dto);
        }
        catch (System.Data.SqlClient.SqlException sqle)
        {
          // SQL errors with a State above 12 are reported as a write failure. All other SQL
          // errors, and any other exception, are passed on as UnexpectedError with the original
          // message.
          if (sqle.State > 12)
            throw new FaultException<CustomException>(new CustomException(ExceptionType.CanotWriteToDataBase));

          throw new FaultException<UnexpectedError>(new UnexpectedError(sqle.Message));
        }
        catch (Exception ee)
        {
          throw new FaultException<UnexpectedError>(new UnexpectedError(ee.Message));
        }
      }
      finally
      {
        if (IWTrace.IsExitEnabled)
        {
          IWTrace.Exit(System.Reflection.MethodInfo.GetCurrentMethod(), DateTime.UtcNow, timestamp);
        }
      }
    }

    #region Vaildation functions
    /// <summary>
    /// Returns true when the concept, its id, or either the scheme or the code is null or empty.
    /// </summary>
    private bool IsConceptNull(CompleteCodedConceptDescription concept)
    {
      System.DateTime timestamp = DateTime.UtcNow;
      if (IWTrace.IsEntryEnabled) { IWTrace.Entry(System.Reflection.MethodBase.GetCurrentMethod(), timestamp); }
      try
      {
        return concept == null
          || (concept.Concept_id == null || string.IsNullOrEmpty(concept.Concept_id.CodeSystem_id)
            || string.IsNullOrEmpty(concept.Concept_id.Concept_code));
      }
      finally
      {
        if (IWTrace.IsExitEnabled)
        {
          IWTrace.Exit(System.Reflection.MethodInfo.GetCurrentMethod(), DateTime.UtcNow, timestamp);
        }
      }
    }

    private bool IdenticalConcept(ConceptId c1, ConceptId c2)
    {
      System.DateTime timestamp = DateTime.UtcNow;
      if (IWTrace.IsEntryEnabled) { IWTrace.Entry(System.Reflection.MethodBase.GetCurrentMethod(), timestamp); }
      try
      {
        // Reference equality also covers the case where both are null, which counts as identical.
        if (c1 == c2) return true;
        if (c1 == null || c2 == null) return false; // if only one of them is null
        // Comparison ignores case under the current culture. For example, ("LOINC", "1234-5")
        // matches ("loinc", "1234-5").
        if (string.Compare(c1.CodeSystem_id, c2.CodeSystem_id, true) != 0) return false;
        if (string.Compare(c1.Concept_code, c2.Concept_code, true) != 0) return false;
        return true;
      }
      finally
      {
        if (IWTrace.IsExitEnabled)
        {
          IWTrace.Exit(System.Reflection.MethodInfo.GetCurrentMethod(), DateTime.UtcNow, timestamp);
        }
      }
    }


    private bool IsValueSetNullOrEmpty(ValueSetDescriptor vsd)
    {
      System.DateTime timestamp = DateTime.UtcNow;
      if (IWTrace.IsEntryEnabled) { IWTrace.Entry(System.Reflection.MethodBase.GetCurrentMethod(), timestamp); }
      try
      {
        // Returns true when the descriptor, its id, or the id's V value is null or empty. A V made
        // only of spaces is not treated as empty.
        return !(vsd != null && vsd.ValueSet_id != null && !string.IsNullOrEmpty(vsd.ValueSet_id.V));
      }
      finally
      {
        if (IWTrace.IsExitEnabled)
        {
          IWTrace.Exit(System.Reflection.MethodInfo.GetCurrentMethod(), DateTime.UtcNow, timestamp);
        }
      }
    }
    #endregion

    #region Bulk Inserts

    /// <summary>
    /// Expects objCon to be already open, because execSql runs the batch on it directly. The table
    /// must belong to a DataSet named "NewDataSet", the default name, or the OPENXML path in
    /// buildBulkUpdateSql matches no rows.
    /// </summary>
    public void BulkTableInsert(DataSet objDS, SqlConnection objCon, string tablename)
    {
      System.DateTime timestamp = DateTime.UtcNow;
      if (IWTrace.IsEntryEnabled) { IWTrace.Entry(System.Reflection.MethodBase.GetCurrentMethod(), timestamp); }
      try
      {
        StringBuilder sb = new StringBuilder(1000);
        StringWriter sw = new StringWriter(sb);
        foreach (DataColumn dc in objDS.Tables[tablename].Columns)
        {
          // OPENXML is called with flag 1, which means attribute-centric mapping, so every column
          // is written as an attribute. This changes the caller's DataSet permanently.
          dc.ColumnMapping = MappingType.Attribute;
        }

        // WriteSchema puts the inline XSD before the data. The data rows still appear under
        // /NewDataSet/tablename, where the OPENXML path looks for them.
        objDS.WriteXml(sw, XmlWriteMode.WriteSchema);

        string updatequery = buildBulkUpdateSql(sb.ToString(), objDS.Tables[tablename]);

        execSql(objCon, updatequery);
      }
      finally
      {
        if (IWTrace.IsExitEnabled)
        {
          IWTrace.Exit(System.Reflection.MethodInfo.GetCurrentMethod(), DateTime.UtcNow, timestamp);
        }
      }
    }


    private string buildBulkUpdateSql(string dataXml, DataTable table)
    {
      System.DateTime timestamp = DateTime.UtcNow;
      if (IWTrace.IsEntryEnabled) { IWTrace.Entry(System.Reflection.MethodBase.GetCurrentMethod(), timestamp); }
      try
      {
        StringBuilder sql = new StringBuilder();

        // The whole XML document is embedded in the batch as a T-SQL string literal. Newlines are
        // removed, and each single quote is doubled so it cannot end the literal early.
        dataXml = dataXml.Replace(Environment.NewLine, "");
        dataXml = dataXml.Replace("'", "''");

        sql.Append(" SET NOCOUNT ON");
        sql.Append(" DECLARE @hDoc INT");
        sql.AppendFormat(" EXEC sp_xml_preparedocument @hDoc OUTPUT, '{0}'", dataXml);
        // The existing rows that match incoming XML rows on every primary-key column are deleted
        // first, and then all XML rows are inserted. This makes the batch replace rows rather than
        // duplicate them.
        sql.AppendFormat(" DELETE {0} FROM {0} INNER JOIN ", table.TableName);
        sql.AppendFormat(" (SELECT * FROM OPENXML (@hdoc, '/NewDataSet/{0}', 1)", table.TableName);
        // "WITH tablename" uses the destination table's own schema to shape the OPENXML rowset.
        sql.AppendFormat(" WITH {0}) xmltable ON 1 = 1", table.TableName);

        // add for each primary key the relation for the delete statement
        for (int i = 0; i < table.PrimaryKey.Length; i++)
        {
          DataColumn dc = table.PrimaryKey[i];
          sql.AppendFormat(" AND {0}.{1} = xmltable.{1}", table.TableName, dc.ColumnName);
        }

        // SELECT * relies on the OPENXML rowset having the same columns, in the same order, as the
        // table.
        sql.AppendFormat(" INSERT INTO {0} SELECT *", table.TableName);
        sql.AppendFormat(" FROM OPENXML (@hdoc, '/NewDataSet/{0}', 1) WITH {0}", table.TableName);
        sql.Append(" EXEC sp_xml_removedocument @hDoc");
        return sql.ToString();
      }
      finally
      {
        if (IWTrace.IsExitEnabled)
        {
          IWTrace.Exit(System.Reflection.MethodInfo.GetCurrentMethod(), DateTime.UtcNow, timestamp);
        }
      }
    }

    /// <summary>
    /// The connection is owned by the caller and is neither opened nor closed here.
    /// </summary>
    private void execSql(SqlConnection objCon, string sqlText)
    {
      System.DateTime timestamp = DateTime.UtcNow;
      if (IWTrace.IsEntryEnabled) { IWTrace.Entry(System.Reflection.MethodBase.GetCurrentMethod(), timestamp); }
      try
      {
        SqlCommand cmd = new SqlCommand();

        cmd.Connection = objCon;
        cmd.CommandType = CommandType.Text;
        cmd.CommandText = sqlText;

        // execute query
        cmd.ExecuteNonQuery();
      }
      finally
      {
        if (IWTrace.IsExitEnabled)
        {
          IWTrace.Exit(System.Reflection.MethodInfo.GetCurrentMethod(), DateTime.UtcNow, timestamp);
        }
      }
    }

    private void InsertBulk(string tableName, DataTable insertTable)
    {
      System.DateTime timestamp = DateTime.UtcNow;
      if (IWTrace.IsEntryEnabled) { IWTrace.Entry(System.Reflection.MethodInfo.GetCurrentMethod(), timestamp); }
      try
      {
        // Constructed from a connection string, SqlBulkCopy opens and closes its own connection.
        // oConnection below is used only for the ALTER TABLE statements.
        using (SqlBulkCopy sbc = new SqlBulkCopy(connectionString))
        {
          sbc.BatchSize = bulkInsertBatchSize;
          // The timeout is 10800 seconds, which is three hours for the whole copy.
          sbc.BulkCopyTimeout = 10800;
          SqlCommand cmd = new SqlCommand();
          using (SqlConnection oConnection = new SqlConnection(connectionString))
          {
            // Constraints on the target table are turned off only for the duration of the copy,
            // and turned on again when the copy fails. Re-enabling with plain CHECK CONSTRAINT ALL
            // (without WITH CHECK) does not revalidate the rows just loaded, and SQL Server marks
            // those constraints as not trusted.
            cmd.CommandText = "ALTER TABLE " + tableName + " NOCHECK CONSTRAINT ALL";
            cmd.CommandType = CommandType.Text;
            cmd.Connection = oConnection;
            oConnection.Open();
            cmd.ExecuteNonQuery();
            oConnection.Close();
            // An empty table is still accepted. The constraints are switched off and on again with
            // no rows copied.
            sbc.DestinationTableName = tableName;
            try
            {
              sbc.WriteToServer(insertTable);
            }
            finally
            {
              // The same command and connection are reopened, because the connection was closed
              // right after the NOCHECK statement.
              cmd.CommandText = "ALTER TABLE " + tableName + " CHECK CONSTRAINT ALL";
              cmd.CommandType = CommandType.Text;
              cmd.Connection = oConnection;
              oConnection.Open();
              cmd.ExecuteNonQuery();
              oConnection.Close();
            }
          }
        }
      }
      finally
      {
        if (IWTrace.IsExitEnabled)
        {
          IWTrace.Exit(System.Reflection.MethodInfo.GetCurrentMethod(), DateTime.UtcNow, timestamp);
        }
      }
    }

    /// <summary>
    /// Returns the text of the first ConnectionString element found in Connections.xml. It returns
    /// null if there is none.
    /// </summary>
    internal static string GetConnectionString()
    {
      System.DateTime timestamp = DateTime.UtcNow;
      if (IWTrace.IsEntryEnabled) { IWTrace.Entry(System.Reflection.MethodBase.GetCurrentMethod(), timestamp); }
      try
      {
        string DataSetPath = ConfigurationManager.ServiceAppSettings["DatasetPath"];
        string connection = null;
        //Load the connection string
        XmlDocument xmlConnectionConfig = new XmlDocument();
        // With no resolver, external DTDs or entities referenced by the file are not fetched while
        // loading.
        xmlConnectionConfig.XmlResolver = null;
        string sBaseDirectory = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
        // Path.Combine returns its second argument when that argument is rooted. An absolute
        // DatasetPath therefore overrides the assembly directory, while a relative one is resolved
        // under it.
        string sConnectionStringFile = System.IO.Path.Combine(DataSetPath, "Connections.xml");
        xmlConnectionConfig.Load(System.IO.Path.Combine(sBaseDirectory, sConnectionStringFile));
        //Search the childnodes for the first ConnectionString node
        foreach (XmlNode node in xmlConnectionConfig.ChildNodes)
        {
          // The document's top-level children include the XML declaration and comments. These
          // contain no element children, so they return null and the loop moves on to the root
          // element.
          connection = GetConnectionFromXml(node);
          if (connection != null) break;
        }
        return connection;
      }
      finally
      {
        if (IWTrace.IsExitEnabled)
        {
          IWTrace.Exit(System.Reflection.MethodInfo.GetCurrentMethod(), DateTime.UtcNow, timestamp);
        }
      }
    }


    /// <summary>
    /// Searches depth-first in document order and returns the InnerText of the first element whose
    /// name is exactly "ConnectionString", with case counted. Text nodes have the name "#text" and
    /// never match.
    /// </summary>
    private static string GetConnectionFromXml(XmlNode node)
    {
      System.DateTime timestamp = DateTime.UtcNow;
      if (IWTrace.IsEntryEnabled) { IWTrace.Entry(System.Reflection.MethodInfo.GetCurrentMethod(), timestamp); }
      try
      {
        //Try to search the ConnectionString node
        if (node.Name == "ConnectionString")
          return node.InnerText;

        if (node.HasChildNodes)
        {
          foreach (XmlNode childnode in node.ChildNodes)
          {
            // The first match found in an earlier sibling's subtree wins over any match in later
            // siblings.
            string connection = GetConnectionFromXml(childnode);
            if (connection != null) return connection;
          }
        }
        return null;
      }
      finally
      {
        if (IWTrace.IsExitEnabled)
        {
          IWTrace.Exit(System.Reflection.MethodInfo.GetCurrentMethod(), DateTime.UtcNow, timestamp);
        }
      }
    }

    #endregion

    #endregion
  }
}
