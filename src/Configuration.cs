using System.Collections.Specialized;
using System.Configuration;

namespace Minotia.Configuration
{
  /// <summary>
  /// The service's settings, read from the app config.
  /// </summary>
  public static class ConfigurationManager
  {
    public static ConnectionStringSettingsCollection ConnectionStrings
    {
      get { return System.Configuration.ConfigurationManager.ConnectionStrings; }
    }

    public static NameValueCollection ServiceAppSettings
    {
      get { return System.Configuration.ConfigurationManager.AppSettings; }
    }
  }
}
