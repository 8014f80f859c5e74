using System.Windows.Forms;
using System.ServiceProcess;

namespace Watchman {
  static class Program {
    /// <summary>
    /// ServiceBase.Run blocks while the service runs, and the service control manager must launch
    /// it.
    /// </summary>
    static void Main() {
      ServiceBase[] ServicesToRun;

      // Build up array of serviecs to run //
      ServicesToRun = new ServiceBase[] 
			{ 
          new Watchman()
      };

      // Pass array to ServiceBase to run all the services //
      ServiceBase.Run(ServicesToRun);
    }
  }
}
