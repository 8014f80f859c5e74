/*
 * Launches an external update program from a Windows service on a timer, controlled by a stored
 * setting. OnStart arms a one-shot 30-minute timer. When it fires, InitialTrigger replaces the
 * shared static timer with a 12-hour one wired to SecondaryTriggers and runs the first check. Each
 * later firing stops the timer, runs the check and restarts it in finally, so checks keep
 * repeating after errors.
 */
using System;
using System.ComponentModel;
using System.ServiceProcess;
using System.Timers;
using System.Diagnostics;

namespace Monitoring_Client_Updater
{
    class Updater : ServiceBase
    {
        private System.ComponentModel.IContainer components;

        static System.Timers.Timer timer;

        /// <summary>
        /// Wait between later checks, 12 h = 43,200,000 ms, read only when InitialTrigger creates
        /// the second timer.
        /// </summary>
        public static double updateInterval = TimeSpan.FromHours(12).TotalMilliseconds;
        /// <summary>
        /// Wait before the first check, 30 min = 1,800,000 ms, read only in OnStart.
        /// </summary>
        public static double initialDelay = TimeSpan.FromMinutes(30).TotalMilliseconds;

        public Updater()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            try
            {
                Watchman.Logger.Write("INFO", "Update service starting. Setting delay before first update check");

                timer = new System.Timers.Timer(initialDelay);
                // One-shot, so the first trigger fires just once before the 12-hour timer replaces
                // it.
                timer.AutoReset = false;

                timer.Elapsed += new ElapsedEventHandler(InitialTrigger);
                timer.Start();
            }
            catch (SystemException exception)
            {
                Watchman.Logger.Write("ERROR", "Could not start sending beacons " + exception.Message);
            }
        }

        protected override void OnStop()
        {
            timer.Stop();
            Watchman.Logger.Write("INFO", "Updater service stopping");
        }

        protected override void OnPause()
        {
            timer.Stop();
            Watchman.Logger.Write("INFO", "Updater service pausing");
        }

        protected override void OnContinue()
        {
            timer.Start();
            Watchman.Logger.Write("INFO", "Updater service continuing");
        }

        private void InitialTrigger(object sender, ElapsedEventArgs e)
        {
            try
            {
                timer.Stop();    // run only once. Probably not needed.

                // Replacing the static field makes OnPause, OnContinue and OnStop act on the
                // 12-hour timer from here on.
                timer = new System.Timers.Timer(updateInterval);
                timer.AutoReset = false;

                timer.Elapsed += new ElapsedEventHandler(SecondaryTriggers);
                timer.Start();

                // The 12-hour timer is already running, so a failure here does not stop later
                // checks.
                RunUpdateProcess();
            }
            catch (SystemException exception)
            {
                Watchman.Logger.Write("INFO", "Unexpected error while checking for Update: " + exception.Message);
            }
        }

        private void SecondaryTriggers(object sender, ElapsedEventArgs e)
        {
            try
            {
                timer.Stop();

                RunUpdateProcess();
            }
            catch (Exception exception)
            {
                Watchman.Logger.Write("INFO", "Unexpected error while checking for Update: " + exception.Message);
            }
            finally
            {
                // With AutoReset false, this restart is what keeps the checks repeating, and each
                // wait counts from when the previous check returns.
                timer.Start();
            }
        }

        private void RunUpdateProcess()
        {
            string autoUpdateEnabled = Watchman.Settings.Load("AutoUpdateEnabled", "");

            // Only the exact string "1" launches the updater, and any other value skips the check.
            if (autoUpdateEnabled == "1")
            {
                Watchman.Logger.Write("DEBUG", "Checking for updates through service");
                // Process.Start returns once Update.exe is launched, without waiting for it to
                // finish.
                Process.Start(Watchman.Settings.WorkingDirectory + "\\Update.exe", "/fromservice");
            }
            else
            {
                Watchman.Logger.Write("INFO", "Skipping update check as per AutoUpdate settings");
            }
        }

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
            this.ServiceName = "Updater";
        }
    }
}
