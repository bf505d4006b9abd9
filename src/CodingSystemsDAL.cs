/*
 * Runs the ReExpandValueSet stored procedure once for each modified row of a DTOReExpandValueSet's
 * VALUE_SET table, passing that row's VALUE_SET_ID, and traces entry and exit when IWTrace is on.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using MinoTia.EVS.CTSEdit.DTO;
using MinoTia.Tracing;
using Minotia.Configuration;

namespace MinoTia.EVS.DAL
{
  /// <summary>
  /// Sends DataSets' changes to the database.
  /// </summary>
  public static class CodingSystemsDAL
  {
    public static void UpdateData(DTOReExpandValueSet dto)
    {
      // Taken once before the work, so that Exit can report elapsed time against the same start.
      System.DateTime timestamp = DateTime.UtcNow;
      if (IWTrace.IsEntryEnabled) { IWTrace.Entry(System.Reflection.MethodBase.GetCurrentMethod(), timestamp); }
      try
      {
        string connectionString;
        // Found as the service finds its own: Connections.xml first, then the app config.
        try { connectionString = CTSEditBulk.CTSEditBulk.GetConnectionString(); }
        catch { connectionString = ConfigurationManager.ConnectionStrings["SqlClientDBConnection"].ConnectionString; }

        // SqlDataAdapter.Update opens the closed connection for its calls and closes it again.
        // Only UpdateCommand is set, so only rows in the Modified state have a command to run.
        using (SqlConnection connection = new SqlConnection(connectionString))
        using (SqlDataAdapter adapter = new SqlDataAdapter())
        {
          adapter.UpdateCommand = new SqlCommand("ReExpandValueSet", connection);
          adapter.UpdateCommand.CommandType = CommandType.StoredProcedure;
          // Binds the parameter to each row's VALUE_SET_ID column, so every modified row becomes
          // one call with its own id.
          adapter.UpdateCommand.Parameters.Add("@VALUE_SET_ID", SqlDbType.NVarChar, 0, "VALUE_SET_ID");
          adapter.Update(dto.VALUE_SET);
        }
      }
      finally
      {
        // In finally, so the exit is traced even when the update or the connection-string lookup
        // throws.
        if (IWTrace.IsExitEnabled)
        {
          IWTrace.Exit(System.Reflection.MethodInfo.GetCurrentMethod(), DateTime.UtcNow, timestamp);
        }
      }
    }
  }
}
