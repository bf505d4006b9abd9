using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

/// <summary>
/// Starts stubs/sqlserver.py on the test config's port and writes the Connections.xml that points the
/// service at it.
/// </summary>
public sealed class SqlServerStandIn : IDisposable
{
  public readonly List<string> Output = new List<string>();
  public readonly string ConnectionString;
  public readonly string ConnectionsXml;
  private readonly Process process;

  public SqlServerStandIn()
  {
    string port = ConfigurationManager.AppSettings["SqlServerPort"];
    ConnectionString = "Data Source=127.0.0.1," + port + ";User ID=sa;Password=stand-in;Encrypt=False";
    string dataset = Path.Combine(Path.GetDirectoryName(typeof(MinoTia.EVS.CTSEditBulk.CTSEditBulk).Assembly.Location),
      ConfigurationManager.AppSettings["DatasetPath"]);
    Directory.CreateDirectory(dataset);
    ConnectionsXml = Path.Combine(dataset, "Connections.xml");
    // The file holds only the connection string. The tests move it away to make the service fall
    // back to the app config.
    File.WriteAllText(ConnectionsXml, "<Connections><ConnectionString>" + ConnectionString + "</ConnectionString></Connections>");

    process = Process.Start(new ProcessStartInfo("python3", "stubs/sqlserver.py " + port + " db/schema.sql")
    {
      WorkingDirectory = ProjectFolder(),
      UseShellExecute = false,
      RedirectStandardOutput = true
    });
    // Read before the reader task starts, so this first line never lands in Output, and indexes
    // count from the line after it.
    process.StandardOutput.ReadLine(); // it listens
    Task.Run(() =>
    {
      string line;
      while ((line = process.StandardOutput.ReadLine()) != null) lock (Output) Output.Add(line);
    });
  }

  /// <summary>
  /// CallerFilePath fills sourceFile with this file's compile-time path, so the folder above tests
  /// is found wherever the test binaries run.
  /// </summary>
  private static string ProjectFolder([CallerFilePath] string sourceFile = "")
  {
    return Path.Combine(Path.GetDirectoryName(sourceFile), "..");
  }

  /// <summary>The index of the stand-in's first output line that starts with text, or -1 after 5 s.</summary>
  public int LineIndex(string text)
  {
    // 50 tries, 100 ms apart, give the 5 s limit. The lock is held only for each search, so the
    // reader can keep appending between tries.
    for (int wait = 0; wait < 50; wait++, System.Threading.Thread.Sleep(100))
      lock (Output)
      {
        int index = Output.FindIndex(line => line.StartsWith(text));
        if (index >= 0) return index;
      }
    return -1;
  }

  public DataRow[] Rows(string table, string column, string value)
  {
    DataTable rows = new DataTable();
    using (SqlDataAdapter adapter = new SqlDataAdapter("SELECT * FROM " + table, ConnectionString)) adapter.Fill(rows);
    // Equals compares each cell as an object against value, so DBNull or non-string cells never
    // match. Rows keep the order the query returned.
    return rows.Rows.Cast<DataRow>().Where(row => Equals(row[column], value)).ToArray();
  }

  public void Dispose()
  {
    // After Kill, the output stream ends, ReadLine returns null and the reader loop stops.
    process.Kill();
  }
}
