/*
 * Strongly typed DataSet built in code. The constructor adds the VALUE_SET table, whose
 * row-builder overrides make NewRow return VALUE_SETRow, so callers read and set VALUE_SET_ID as a
 * typed string property.
 */
using System;
using System.Data;

namespace MinoTia.EVS.CTSEdit.DTO
{
  /// <summary>
  /// Typed DataSet with the one table VALUE_SET whose rows name the value sets to re-expand.
  /// </summary>
  public class DTOReExpandValueSet : DataSet
  {
    public DTOReExpandValueSet()
    {
      VALUE_SET = new VALUE_SETDataTable();
      Tables.Add(VALUE_SET);
    }

    public VALUE_SETDataTable VALUE_SET { get; private set; }

    public class VALUE_SETDataTable : DataTable
    {
      public VALUE_SETDataTable() : base("VALUE_SET")
      {
        Columns.Add("VALUE_SET_ID", typeof(string));
      }

      public VALUE_SETRow NewVALUE_SETRow() { return (VALUE_SETRow)NewRow(); }

      public void AddVALUE_SETRow(VALUE_SETRow row) { Rows.Add(row); }

      /// <summary>
      /// Both overrides are needed: NewRow builds rows through NewRowFromBuilder, and the cast in
      /// NewVALUE_SETRow fails if that returns a plain DataRow.
      /// </summary>
      protected override Type GetRowType() { return typeof(VALUE_SETRow); }

      protected override DataRow NewRowFromBuilder(DataRowBuilder builder) { return new VALUE_SETRow(builder); }
    }

    public class VALUE_SETRow : DataRow
    {
      internal VALUE_SETRow(DataRowBuilder builder) : base(builder) { }

      public string VALUE_SET_ID
      {
        // Throws InvalidCastException when the cell holds DBNull, because the string cast does not
        // accept it.
        get { return (string)this["VALUE_SET_ID"]; }
        set { this["VALUE_SET_ID"] = value; }
      }
    }
  }
}
