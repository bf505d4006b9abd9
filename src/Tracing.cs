/*
 * A single BooleanSwitch named IWTrace gates both IsEntryEnabled and IsExitEnabled, so callers
 * check it before building trace arguments. Entry and Exit write round-trip timestamps with the
 * method's full type name and method name.
 */
using System;
using System.Diagnostics;
using System.Reflection;

namespace MinoTia.Tracing
{
  /// <summary>
  /// Method entry and exit tracing through System.Diagnostics.Trace. Off unless the app config
  /// switches it on: &lt;system.diagnostics&gt;&lt;switches&gt;&lt;add name="IWTrace" value="1"/&gt;.
  /// </summary>
  public static class IWTrace
  {
    private static readonly BooleanSwitch traceSwitch = new BooleanSwitch("IWTrace", "Method entry and exit");

    public static bool IsEntryEnabled { get { return traceSwitch.Enabled; } }

    public static bool IsExitEnabled { get { return traceSwitch.Enabled; } }

    public static void Entry(MethodBase method, DateTime timestamp)
    {
      Trace.WriteLine(string.Format("{0:o} Entry {1}.{2}", timestamp, method.DeclaringType.FullName, method.Name));
    }

    public static void Exit(MethodBase method, DateTime timestamp, DateTime entryTimestamp)
    {
      // Elapsed time is measured from the caller's entry timestamp: an entry at 10:00:00.000 and
      // an exit at 10:00:00.250 give after 250 ms.
      Trace.WriteLine(string.Format("{0:o} Exit {1}.{2} after {3} ms", timestamp, method.DeclaringType.FullName, method.Name,
        (timestamp - entryTimestamp).TotalMilliseconds));
    }
  }
}
