/*
 * Runs the Updater class as a Windows service.
 */
using System.ServiceProcess;
using System.Timers;

namespace Monitoring_Client_Updater
{
    class Program
    {
        static void Main(string[] args)
        {
            ServiceBase.Run(new ServiceBase[] { new Updater() });
        }
    }
}
