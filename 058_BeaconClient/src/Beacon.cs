/*
 * Runs a Windows service that sends a beacon through the Watchman API client on a schedule set by
 * each send's outcome. OnStart arms a one-shot main timer, and each Elapsed event runs SendBeacon.
 * SendBeacon sends on a background thread, then re-arms the main timer on success or the short
 * retry timer on failure or exception. Both timers are static and shared by the lifecycle handlers
 * and the sending threads.
 */
using System;
using System.Threading;
using System.ServiceProcess;
using System.Timers;
using Watchman;
using Watchman.WatchmanAPIClient;

namespace BeaconClient
{
	public class Beacon: ServiceBase
	{
		/// <summary>
		/// Delay in milliseconds before the next beacon after a successful send; 60000 is one
		/// minute.
		/// </summary>
		public static double interval = 60000;
		/// <summary>
		/// Retry delay in milliseconds after a failed send; 20000 is 20 seconds.
		/// </summary>
		public static double shortInterval = 20000;

		private static System.Timers.Timer timer;
		private static System.Timers.Timer shortTimer;
		private System.ComponentModel.IContainer components;
		
		public Beacon()
		{
			InitializeComponent();
		}
		
		// When started
		protected override void OnStart(string[] args)
		{
			try
			{
				Logger.Write("INFO", "Beacon service starting");
				timer = new System.Timers.Timer(interval);
				// One-shot, so the next tick is counted from when SendBeacon re-arms a timer after
				// its send finishes.
				timer.AutoReset = false;
				timer.Elapsed += new ElapsedEventHandler(SendBeacon);
				timer.Start();

				shortTimer = new System.Timers.Timer(shortInterval);
				shortTimer.AutoReset = false;
				// Left unstarted here; SendBeacon starts it only after a failed send.
				shortTimer.Elapsed += new ElapsedEventHandler(SendBeacon);

			}
			catch (SystemException ex)
			{
				Logger.Write("ERROR", "Could not start sending beacons " + ex.Message);
			}
		}

		private void SendBeacon(object sender, ElapsedEventArgs e)
		{
			try
			{
				Thread thread = new Thread(delegate() {
					try
					{
						bool isSent = new Watchman.WatchmanAPIClient.Beacon().Send();
						if (!isSent)
						{
							Logger.Write("ERROR", "Unable to send beacon");
							// Stop followed by Start restarts the countdown from the full short
							// interval.
							shortTimer.Stop();
							shortTimer.Start();
						}
						else
						{
							timer.Stop();
							timer.Start();
						}
					}
					catch (SystemException ex)
					{
						Logger.Write("ERROR", "Failed to send beacon " + ex.Message);
						shortTimer.Stop();
						shortTimer.Start();
					}
				});
				thread.IsBackground = true;
				thread.Start();
			}
			catch (SystemException ex)
			{
				Logger.Write("ERROR", "Problem with report thread" + ex);
			}
		}
		
		protected override void OnStop()
		{
			timer.Stop();
			shortTimer.Stop();
			Logger.Write("INFO", "Beacon service stopping");
		}
		
		protected override void OnPause()
		{
			timer.Stop();
			shortTimer.Stop();
			Logger.Write("INFO", "Beacon service pausing");
		}
		
		protected override void OnContinue()
		{
			timer.Start();
			Logger.Write("INFO", "Beacon service continuing");
		}
		
		// Dispose() is called when the service is shut down
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}
		
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.ServiceName = "Service1";
		}
	}
}
