/*
 * Starts the Beacon service only when the Watchman status reports beacons enabled; otherwise it
 * logs and exits the process with code 0.
 */
using Watchman;
using Watchman.WatchmanAPIClient;
using System.ServiceProcess;
using System;


namespace BeaconClient
{
	static class Program
	{
		static void Main()
		{
			Status status = new Status(false);
			if (status.BeaconEnabled)
			{
				ServiceBase[] servicesToRun;
				servicesToRun = new ServiceBase[] { new Beacon() };
				ServiceBase.Run(servicesToRun);
			}
			else
			{
				Logger.Write("INFO", "BeaconService is disabled. Stopping service...");
				System.Environment.Exit(0);
			}
		}
	}
}
