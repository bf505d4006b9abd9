using System;
using System.ServiceModel;
using System.ServiceModel.Description;

/// <summary>
/// Hosts the bulk loader in WCF's ServiceHost, as App.config sets it up, until Enter is pressed.
/// </summary>
public static class Program
{
  public static void Main()
  {
    using (ServiceHost host = new ServiceHost(typeof(MinoTia.EVS.CTSEditBulk.CTSEditBulk)))
    {
      host.Open();
      foreach (ServiceEndpoint endpoint in host.Description.Endpoints) Console.WriteLine("Listening on " + endpoint.Address);
      Console.WriteLine("Press Enter to stop.");
      Console.ReadLine();
    }
  }
}
