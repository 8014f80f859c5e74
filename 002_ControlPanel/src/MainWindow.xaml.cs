/*
 * Runs the settings window for the MonitoringClient service: it shows the service's state and the
 * report and update times, and it reads and writes configuration values through Settings and
 * PluginHelper.Settings. The constructor shows either the main panels or an error panel. In the
 * error case, a timer and a waiting loop swap in the main panels once a LastReport value exists.
 * Two background threads watch the ForceRun and LastFailed registry values through WMI events, or
 * poll every five seconds when that fails, and hand each change to the dispatcher to re-gate the
 * report and update buttons. A plugin tab is built at run time from manifest.json files, with
 * services and processes grids whose edits are saved back as JSON.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Resources;
using System.ServiceProcess;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;
using System.Windows.Threading;
using Newtonsoft.Json;
using PluginHelper;
using Watchman;
using Settings = Watchman.Settings;
using Logger = Watchman.Logger;
using TimeStamp = Watchman.TimeStamp;
using Watchman.WatchmanAPIClient;

namespace Control_Panel
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Kinds of dynamic setting controls. AddPlugin chooses controls by matching the manifest's
        /// Type string, not by this enum.
        /// </summary>
        public enum ControlType
        {
            Checkbox,
            Dropdown,
            Input,
            Services,
        }

        /// <summary>
        ///     This enum is for establishing if any service issues are going to result in custom foreground color
        /// </summary>
        private enum ServiceState
        {
            Bad,
            Info,
            Good
        }

        /// <summary>
        /// The panel choices that SwitchPanel can make visible. Error also leaves every sidebar
        /// button in the inactive style.
        /// </summary>
        private enum Panels
        {
            Error,
            General,
            Operations,
            Plugins
        }

        /// <summary>
        /// Both folders are scanned by ReadManifests, standard plugins first. A folder that does
        /// not exist is logged and skipped.
        /// </summary>
        private string[] pluginDirectories =
        {
            Settings.WorkingDirectory + @"\plugins\",
            Settings.WorkingDirectory + @"\customplugins\"
        };

        /// <summary>
        /// Guards that let only the first PROCESSES and the first SERVICES manifest entry build a
        /// grid. CreateSettings resets both before a rebuild.
        /// </summary>
        private bool processesCreated;
        private bool serviceCreated;
        /// <summary>
        /// Kept so RemoveProcess and RemoveServices can read each grid's current selection.
        /// </summary>
        private DataGrid processGrid;
        private DataGrid serviceGrid;

        private DispatcherTimer updateButtonTimer;
        private DispatcherTimer reportButtonTimer;

        /// <summary>
        /// WMI watchers for the ForceRun and LastFailed registry values. Each is started on its own
        /// background thread.
        /// </summary>
        private ManagementEventWatcher forceWatcher;
        private ManagementEventWatcher failureWatcher;
        /// <summary>
        /// Sidebar button styles looked up from the window's resources: active for the selected
        /// panel, inactive for the rest.
        /// </summary>
        private Style aButton;
        private Style iButton;
        /// <summary>
        /// Milliseconds, used as the error-retry interval, the service polling interval and the
        /// legacy registry polling interval. TIME_BETWEEN_TRIES / 1000 gives the 5 shown in log
        /// text.
        /// </summary>
        private const int TIME_BETWEEN_TRIES = 5000;
        private string IMAGE_PATH = Settings.WorkingDirectory + @"\icon.ico";
        /// <summary>
        /// True when no report has completed yet (empty LastReport) or the status check failed.
        /// This makes the constructor show the error panel.
        /// </summary>
        private bool isError;
        /// <summary>
        /// Last value read from ForceRun. "0" means no forced report is pending and the report and
        /// update buttons may be enabled. Any other value shows the loading animation.
        /// </summary>
        private string forceRun;
        /// <summary>
        /// Set only while Report_Status_Clicked rewrites ForceRun, so that SetUpdateEnabled ignores
        /// the change events caused by its own writes.
        /// </summary>
        private bool ignoreFirstSet;
        /// <summary>
        /// Whether the plugins panel is in use. It is set true before CreateSettings runs and
        /// turned false if building that panel throws.
        /// </summary>
        private bool showDynamic;
        private System.Timers.Timer errorTimer;
        private System.Timers.Timer serviceTimer;
        /// <summary>
        /// Controller for the MonitoringClient service, created in PopulateSideBar and refreshed by
        /// GetService on every poll.
        /// </summary>
        private ServiceController sc;
        private Status status;
        public ObservableCollection<Drives> DriveCollection { get; set; }

        private List<SMARTDrives> listOfSMARTDrives;
        private ObservableCollection<Services> listOfServices;
        private ObservableCollection<Processes> listOfProcesses;

        #region Initialize Methods
        /// <summary>
        /// The order of calls matters. PopulateSideBar creates sc and serviceTimer, which
        /// GetService and serviceTimer.Start rely on later. Then forceRun is loaded before
        /// UpdateReportButton reads it. GetService runs last, so its service state gets the final
        /// say over button enabling. For example, a stopped service disables both buttons even when
        /// ForceRun is "0".
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            Branding.DeleteOldReg();
            status = new Status(false);
            reportButtonTimer = new DispatcherTimer();
            updateButtonTimer = new DispatcherTimer();

            aButton = FindResource("ActiveButton") as Style;
            iButton = FindResource("InactiveButton") as Style;

            isError = false;
            ignoreFirstSet = false;
            // The window stays hidden while it is being filled and is shown again at the end of
            // the constructor.
            Main.Hide();
            SetImages();
            PopulateSideBar();
            // No completed report yet is treated like a failed status. Either one routes to the
            // error panel and the retry timer.
            if (status.Failed || String.IsNullOrWhiteSpace(Settings.Load("LastReport", ""))) { isError = true; }
            if (!isError)
                PopulateMainField();
            else
            {
                PopulateError();
                // The timer fires once after five seconds. Its handler immediately stops it and
                // then blocks in WaitForReport on the timer's own thread pool thread, not on the
                // UI thread.
                errorTimer = new System.Timers.Timer { Interval = TIME_BETWEEN_TRIES };
                errorTimer.Elapsed += delegate { WaitForReport(); };
                errorTimer.Start();
            }

            forceRun = Watchman.Settings.Load("ForceRun", false, "");

            UpdateReportButton();

            GetService();

            serviceTimer.Start();
            StartReportWatcher();
            StartFailureWatcher();

            Main.Show();
        }

        /// <summary>
        /// Each Settings value is read as a Unix timestamp string. A blank value shows a "first ...
        /// not complete/found" message instead of a converted date.
        /// </summary>
        private void UpdateTimestamps()
        {
            string lastVersionUpdate = Settings.Load("LastUpdateCheck", "");
            string lastStatusUpdate = Settings.Load("LastStatus", "");
            string lastReport = Settings.Load("LastReport", "");

            if (String.IsNullOrWhiteSpace(lastVersionUpdate))
            {
                text_last_version.Text = "first version check not found";
            }
            else
            {
                text_last_version.Text = "last version check: " + TimeStamp.UnixTimeStampToDateTime(lastVersionUpdate);
            }

            if (String.IsNullOrWhiteSpace(lastStatusUpdate))
            {
                text_last_status.Text = "first status check not complete";
            }
            else
            {
                text_last_status.Text = "last status update: " + TimeStamp.UnixTimeStampToDateTime(lastStatusUpdate);
            }

            if (String.IsNullOrWhiteSpace(lastReport))
            {
                text_last_report.Text = "first report not complete";
            }
            else
            {
                text_last_report.Text = "last report: " + TimeStamp.UnixTimeStampToDateTime(lastReport);
            }
        }

        /// <summary>
        /// Runs on a timer thread. It stops the timer so the Elapsed event does not fire again,
        /// then polls every five seconds until LastReport is non-blank and the refreshed status is
        /// not failed. Only then does it rebuild the sidebar and main panels on the dispatcher. If
        /// no report ever arrives, the loop never ends.
        /// </summary>
        public void WaitForReport()
        {
            errorTimer.Stop();
            status.Update(false);

            Logger.Write(module:"DEBUG", message:"Entering loop that awaits completed first run");

            // TryToRead is checked first, so status.Failed is read only after LastReport exists.
            // The status is refreshed after each sleep.
            while (!TryToRead() || status.Failed)
            {
                Thread.Sleep(TIME_BETWEEN_TRIES);
                status.Update(false);
            }

            Logger.Write(module:"DEBUG", message:"Exiting loop that awaits completed first run");

            // UI controls may only be touched from the dispatcher thread, so the panel rebuild is
            // marshalled there with Invoke.
            Application.Current.Dispatcher.Invoke(new Action(delegate
            {
                PopulateSideBar();
                PopulateMainField();
            }));
        }

        private bool TryToRead()
        {
            return !String.IsNullOrWhiteSpace(Settings.Load("LastReport", ""));
        }

        /// <summary>
        /// Collapses every panel and resets every button to the inactive style, then turns on only
        /// the selected one. The plugins panel is touched only when showDynamic is true, so a
        /// plugin panel that failed to build stays collapsed. Selecting Plugins in that case
        /// highlights the button and shows nothing.
        /// </summary>
        private void SwitchPanel(Panels selected)
        {
            errorPanel.Visibility = Visibility.Collapsed;
            generalPanel.Visibility = Visibility.Collapsed;
            operationPanel.Visibility = Visibility.Collapsed;
            if(showDynamic) { pluginsPanel.Visibility = Visibility.Collapsed; }

            btn_general.Style = iButton;
            btn_advanced.Style = iButton;
            btn_plugins.Style = iButton;
            
            switch (selected)
            {
                case Panels.Error:
                    errorPanel.Visibility = Visibility.Visible;
                    break;
                case Panels.General:
                    generalPanel.Visibility = Visibility.Visible;
                    btn_general.Style = aButton;
                    break;
                case Panels.Operations:
                    operationPanel.Visibility = Visibility.Visible;
                    btn_advanced.Style = aButton;
                    break;
                case Panels.Plugins:
                    if(showDynamic) { pluginsPanel.Visibility = Visibility.Visible; }
                    btn_plugins.Style = aButton;
                    break;
                default:
                    generalPanel.Visibility = Visibility.Visible;
                    btn_general.Style = aButton;
                    break;
            }
        }

        /// <summary>
        /// ServiceController caches its Status, so Refresh is needed before each read to see
        /// changes made outside this window. ContinuePending and PausePending fall through to the
        /// default "Status Changing" Info state.
        /// </summary>
        private void GetService()
        {
            sc.Refresh();
            switch (sc.Status)
            {
                case ServiceControllerStatus.Running:
                    UpdateServiceStatus("Running", ServiceState.Good);
                    break;
                case ServiceControllerStatus.Stopped:
                    UpdateServiceStatus("Stopped", ServiceState.Bad);
                    break;
                case ServiceControllerStatus.Paused:
                    UpdateServiceStatus("Paused", ServiceState.Bad);
                    break;
                case ServiceControllerStatus.StopPending:
                    UpdateServiceStatus("Stopping", ServiceState.Info);
                    break;
                case ServiceControllerStatus.StartPending:
                    UpdateServiceStatus("Starting", ServiceState.Info);
                    break;
                default:
                    UpdateServiceStatus("Status Changing", ServiceState.Info);
                    break;
            }
        }

        /// <summary>
        /// Sets the label text and colour and gates the buttons. In the Good state, forceRun
        /// decides between enabled buttons and the loading animation, as in UpdateReportButton.
        /// Only the Bad state exposes the start-service controls.
        /// </summary>
        private void UpdateServiceStatus(string newStatus, ServiceState state)
        {
            service_status.Content = newStatus;
            switch (state)
            {
                case ServiceState.Good:
                    service_status.Foreground = Brushes.Green;
                    if (forceRun == "0")
                    {
                        ChangeButtonEnableStatus(true);
                    }
                    else
                    {
                        ChangeButtonEnableStatus(false, true);
                    }
                    start_service_group.Visibility = Visibility.Hidden;
                    break;
                case ServiceState.Info:
                    service_status.Foreground = Brushes.Black;
                    ChangeButtonEnableStatus(false);
                    start_service_group.Visibility = Visibility.Hidden;
                    break;
                case ServiceState.Bad:
                    service_status.Foreground = Brushes.Red;
                    ChangeButtonEnableStatus(false);
                    start_service_group.Visibility = Visibility.Visible;
                    break;
            }
        }

        /// <summary>
        /// Starts a background thread that watches the ForceRun registry value under
        /// HKLM\SOFTWARE\MonitoringClient. Each change calls SetUpdateEnabled.
        /// </summary>
        private void StartReportWatcher()
        {
            // The C# escape \\\\ produces \\ in the WQL text, which WQL reads as a single
            // backslash in the key path.
            WqlEventQuery query = new WqlEventQuery("SELECT * FROM RegistryValueChangeEvent WHERE Hive = 'HKEY_LOCAL_MACHINE'AND KeyPath = 'SOFTWARE\\\\MonitoringClient' AND ValueName='ForceRun'");
            forceWatcher = new ManagementEventWatcher(query);
            try
            {
                // The outer try covers only creating and starting the thread. Failures inside the
                // watcher, including Start throwing, are handled by the inner catch, which
                // switches to polling.
                Thread thread = new Thread(() =>
                {
                    try
                    {
                        
                        Logger.Write(module:"DEBUG", message:"Starting ForceRun watcher");


                        //Windows XP (and soon Windows 2003) lack the default root name space.
                        //This tell the wathcher to search the scope of "root\\default"
                        if (Watchman.Settings.IsXP())
                            forceWatcher.Scope.Path.NamespacePath = "root\\default";

                        forceWatcher.EventArrived += delegate { SetUpdateEnabled(); };
                        forceWatcher.Start();

                        // Keeps the thread alive while the watcher delivers events. IsBackground
                        // lets the process exit without waiting for this loop.
                        while (true) { Thread.Sleep(1000); }
                    }
                    catch
                    {
                        Logger.Write(module:"INFO", message:"Issue watching registry using ManagmentEventWatcher, using less efficient legacy " + TIME_BETWEEN_TRIES / 1000 + " second polling. This is normal on Server 2012 and before.");
                        try
                        {
                            // Fallback: every five seconds SetUpdateEnabled re-reads ForceRun and
                            // refreshes the button, whether or not the value changed.
                            while(true)
                            {
                                System.Threading.Thread.Sleep(TIME_BETWEEN_TRIES);
                                SetUpdateEnabled();
                            }
                        }
                        catch (SystemException r)
                        {
                            Logger.Write(module:"ERROR", message:"Error with legacy registry runkey polling:" + r + ": RunNow will not work");
                        }
                    }
                })
                {IsBackground = true};
                thread.Start();
            }
            catch (SystemException e)
            {
                Logger.Write(module:"ERROR", message:"Problem with report thread" + e);
            }
        }

        /// <summary>
        /// Called from the watcher or poll thread. Unless Report_Status_Clicked is in the middle of
        /// rewriting ForceRun, it reloads forceRun and re-gates the buttons on the dispatcher.
        /// </summary>
        private void SetUpdateEnabled()
        {
            if (!ignoreFirstSet)
            {
                forceRun = Watchman.Settings.Load("ForceRun", false, "");

                Application.Current.Dispatcher.Invoke(new Action(delegate
                {
                    UpdateReportButton();
                }));
            }
        }


        /// <summary>
        /// Same watcher-or-poll pattern as StartReportWatcher, applied to the LastFailed value.
        /// Each change or tick updates the failed-report warning on the dispatcher.
        /// </summary>
        private void StartFailureWatcher()
        {
            WqlEventQuery query = new WqlEventQuery("SELECT * FROM RegistryValueChangeEvent WHERE Hive = 'HKEY_LOCAL_MACHINE'AND KeyPath = 'SOFTWARE\\\\MonitoringClient' AND ValueName='LastFailed'");
            failureWatcher = new ManagementEventWatcher(query);
            try
            {
                Thread thread = new Thread(() =>
                {
                    try
                    {
                        Logger.Write(module:"DEBUG", message:"Starting Failure watcher");


                        //Windows XP (and soon Windows 2003) lack the default root name space.
                        //This tell the wathcher to search the scope of "root\\default"
                        if (Watchman.Settings.IsXP())
                            failureWatcher.Scope.Path.NamespacePath = "root\\default";

                        // EventArrived is raised on a WMI thread, so the UI update is marshalled
                        // to the dispatcher.
                        failureWatcher.EventArrived += delegate
                        {
                            Application.Current.Dispatcher.Invoke(new Action(delegate
                            {
                                UpdateFailedReportWarning();
                            }));
                        };
                        failureWatcher.Start();

                        while (true) { Thread.Sleep(1000); }
                    }
                    catch
                    {
                        Logger.Write(module:"INFO", message:"Issue watching registry using ManagmentEventWatcher, using less efficient legacy " + TIME_BETWEEN_TRIES / 1000 + " second polling. This is normal on Server 2012 and before.");
                        try
                        {
                            while (true)
                            {
                                System.Threading.Thread.Sleep(TIME_BETWEEN_TRIES);
                                Application.Current.Dispatcher.Invoke(new Action(delegate
                                {
                                    UpdateFailedReportWarning();
                                }));
                            }
                        }
                        catch (SystemException r)
                        {
                            Logger.Write("ERROR",
                                         "Error with legacy registry runkey polling:" + r + ": RunNow will not work");
                        }
                    }
                })
                { IsBackground = true };
                thread.Start();
            }
            catch (SystemException e)
            {
                Logger.Write(module:"ERROR", message:"Problem with report thread" + e);
            }
        }

        /// <summary>
        /// The warning shows only when LastFailed is exactly "1". ChangeButtonEnableStatus reads
        /// this label's visibility, so the warning also decides whether the report and update
        /// buttons can be enabled.
        /// </summary>
        private void UpdateFailedReportWarning()
        {
            if (Settings.Load("LastFailed", false, "0") == "1") { Warning_Label.Visibility = Visibility.Visible; }
            else { Warning_Label.Visibility = Visibility.Hidden; }
        }

        /// <summary>
        /// With no forced run pending, it enables the buttons and refreshes the timestamps, which
        /// may have changed because a report just finished. Otherwise it shows the loading
        /// animation.
        /// </summary>
        private void UpdateReportButton()
        {
            if (forceRun == "0")
            {
                ChangeButtonEnableStatus(true);
                UpdateTimestamps();
            }
            else
            {
                ChangeButtonEnableStatus(false, true);
            }
        }

        /// <summary>
        /// A button is enabled only if enable is true and the failed-report warning is hidden. The
        /// update button also requires check_for_updates to be ticked. The loaders show only when
        /// the buttons are disabled and includeLoadingGif is true. For example, (false, true)
        /// disables both buttons and shows both animations.
        /// </summary>
        private void ChangeButtonEnableStatus(bool enable, bool includeLoadingGif = false)
        {
            btn_report_status.IsEnabled = enable && (Warning_Label.Visibility == Visibility.Hidden);
            btn_update.IsEnabled = check_for_updates.IsChecked.Value && enable && (Warning_Label.Visibility == Visibility.Hidden);
            loader1.Visibility = (!enable & includeLoadingGif) ? Visibility.Visible : Visibility.Collapsed;
            loader2.Visibility = (!enable & includeLoadingGif) ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Runs on the thread started by Start_service. It creates its own controller for the
        /// service, starts it and waits up to one minute for Running. A timeout or start failure
        /// becomes an error message, and the result is handed to the dispatcher.
        /// </summary>
        private void AttemptToStartService()
        {
            bool rtrnVal;
            string errorMsg = "";

            try
            {
                ServiceController sc = new ServiceController("MonitoringClient");
                sc.Start();
                sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromMinutes(1));
                rtrnVal = true;
            }
            catch (Exception e)
            {
                errorMsg = e.Message;
                rtrnVal = false;
            }


            Application.Current.Dispatcher.Invoke(new Action(delegate
            {
                CompletedServiceStartAttempt(rtrnVal, errorMsg);
            }));
        }

        /// <summary>
        /// A failure shows "Failed" in red and logs the message. Either way the polling timer
        /// restarts, so the next poll replaces the label with the service's real state.
        /// </summary>
        public void CompletedServiceStartAttempt(bool success, string errorMsg = "")
        {
            if (!success)
            {
                service_status.Content = "Failed";
                service_status.Foreground = Brushes.Red;

                Logger.Write(module:"ERROR", message:"Unable to start service: " + errorMsg);
            }

            serviceTimer.Start();
        }

        /// <summary>
        /// Each image is handled in its own try block, so a failure in one does not stop the
        /// others. The sidebar logo falls back from the large shell icon to the icon file itself,
        /// and it is hidden if both fail. The loader GIF is applied only when the file exists.
        /// </summary>
        public void SetImages()
        {
            try { Main.Icon = CreateImage(IMAGE_PATH); }
            catch (Exception ex) { Logger.Write(module:"ERROR", message:"Unable to update tray icon. Error: " + ex.Message); }

            try
            {
                BitmapImage largeImage = GetLargeIcon(this.IMAGE_PATH);

                if (largeImage == null)
                {
                    Logger.Write(module:"WARN", message:"Unable to get large icon image, using default 32x32 small image");
                    largeImage = CreateImage(IMAGE_PATH);
                }

                image_logo.Source = largeImage;
            }
            catch (Exception ex)
            {
                Logger.Write(module:"ERROR", message:"Issue occurred while trying to apply icon to sidebar. " + ex.Message);

                image_logo.Visibility = Visibility.Hidden;
            }

            try
            {
                BitmapImage imageData = CreateImage(Settings.WorkingDirectory + @"\loader.gif");
                if (imageData != null)
                {
                    WpfAnimatedGif.ImageBehavior.SetAnimatedSource(loader1, imageData);
                    WpfAnimatedGif.ImageBehavior.SetAnimatedSource(loader2, imageData);
                }
            }
            catch (Exception ex)
            {
                Logger.Write(module:"ERROR", message:"Error setting loading images: " + ex.Message);
            }
        }

        /// <summary>
        /// Gets a large shell icon handle for the file. Clone makes a managed copy, so the native
        /// handle can then be destroyed. The copy is turned into bitmap bytes and decoded into a
        /// frozen BitmapImage. If anything throws, it returns null, and SetImages falls back to
        /// CreateImage.
        /// </summary>
        public BitmapImage GetLargeIcon(string image_path)
        {
            BitmapImage image = new BitmapImage();
            try
            {
                var ptr = IconHelper.GetJumboIcon(IconHelper.GetIconIndex(image_path));
                using (var icon = (System.Drawing.Icon)System.Drawing.Icon.FromHandle(ptr).Clone())
                {
                    System.Drawing.ImageConverter converter = new System.Drawing.ImageConverter();
                    byte[] icoBytes = (byte[])converter.ConvertTo(icon.ToBitmap(), typeof(byte[]));
                    MemoryStream ms = new MemoryStream(icoBytes);
                    ms.Seek(0, SeekOrigin.Begin);

                    image.BeginInit();
                    // OnLoad makes EndInit decode the whole stream at once, so the image no longer
                    // depends on the stream after loading. Freeze then lets the image be used
                    // across threads.
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.StreamSource = ms;
                    image.EndInit();
                    image.Freeze(); // Important for threading
                }

                IconHelper.Shell32.DestroyIcon(ptr);
                return image;
            }
            catch (Exception ex)
            {
                Logger.Write(module:"ERROR", message:"Unable to get large icon image: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Reads the whole file into memory and decodes it with OnLoad caching, so the file is not
        /// held open. A missing file returns null, which callers such as SetImages check for.
        /// </summary>
        public BitmapImage CreateImage(string image_path)
        {
            BitmapImage image = new BitmapImage();
            try
            {
                if (File.Exists(image_path))
                {
                    MemoryStream ms = new MemoryStream(File.ReadAllBytes(image_path));
                    ms.Seek(0, SeekOrigin.Begin);

                    image.BeginInit();
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.StreamSource = ms;
                    image.EndInit();
                    image.Freeze(); // Important for threading
                }
                else
                {
                    image = null;
                }
            }
            catch (Exception ex)
            {
                Logger.Write(module:"ERROR", message:"Unable to get icon image: " + ex.Message);
            }
            return image;
        }

        /// <summary>
        /// For each watched process, Process.GetProcessesByName uses the first matching instance
        /// for Responding. PriorityClass is filled only when blank, so a value set once is kept. A
        /// process with no running instance gets Responding false and "Missing". Errors for one
        /// entry are logged and the loop moves on. At the end the list is saved through
        /// UpdateProcesses.
        /// </summary>
        public void InitializeProcessesStatus()
        {
            string notRunning = "Missing";
            Process[] running;
            foreach (Processes p in listOfProcesses)
            {
                try
                {
                    running = Process.GetProcessesByName(p.Name);
                    if (running.Length != 0)
                    {
                        Process firstRunning = running.FirstOrDefault();
                        p.Responding = firstRunning.Responding;
                        if (String.IsNullOrWhiteSpace(p.PriorityClass)) { p.PriorityClass = firstRunning.PriorityClass.ToString(); }
                    }
                    else
                    {
                        p.Responding = false;
                        p.PriorityClass = notRunning;
                    }
                }
                catch (Exception ex) { Logger.Write("ERROR", "Error trying to get " + p.Name + " information. " + ex.Message); }
            }
            // The sender and event arguments are placeholders. UpdateProcesses ignores them and
            // only serializes listOfProcesses.
            UpdateProcesses(new object(), new RoutedEventArgs());
        }

        /// <summary>
        /// Fills in any blank fields of each watched service: DisplayName and Status from
        /// ServiceController, and Startup from a WMI Win32_Service query. Entries that are already
        /// filled keep their values. The list is saved afterwards.
        /// </summary>
        public void InitializeServiceStatus()
        {
            string doesntExist = "Not Found";
            ServiceController sc;

            foreach (Services s in listOfServices)
            {
                try
                {
                    if (String.IsNullOrWhiteSpace(s.DisplayName))
                    {
                        // The raw name is stored first, so that if ServiceController throws on the
                        // next two lines for a missing service, the grid still has a name to show.
                        s.DisplayName = s.Name;
                        sc = new ServiceController(s.Name);
                        s.DisplayName = sc.DisplayName;
                        s.Status = sc.Status;
                    }
                    if (!s.Status.HasValue)
                    {
                        sc = new ServiceController(s.Name);
                        s.Status = sc.Status;
                    }
                    if (String.IsNullOrWhiteSpace(s.Startup))
                    {
                        // "Not Found" remains only when the query returns no rows. A row with a
                        // blank StartMode gives "No longer exists".
                        s.Startup = doesntExist;
                        // Escapes backslashes and single quotes for the WQL string literal. For
                        // example, a name of a'b becomes a\'b inside the quotes.
                        string escapedName = (s.Name ?? string.Empty).Replace("\\", "\\\\").Replace("'", "\\'");
                        ManagementObjectSearcher service = new ManagementObjectSearcher(@"SELECT StartMode FROM Win32_Service WHERE Name='" + escapedName + "'");
                        ManagementObjectCollection collection = service.Get();
                        if (collection.Count > 0)
                        {
                            foreach (ManagementObject o in collection) { s.Startup = !String.IsNullOrWhiteSpace((o["StartMode"] ?? string.Empty).ToString()) ? o["StartMode"].ToString() : "No longer exists"; }
                        }
                    }
                }
                catch (Exception ex) { Logger.Write("ERROR", "Error trying to get " + s.Name + " information. " + ex.Message); }
            }
            UpdateServices(new object(), new RoutedEventArgs());
        }

        /// <summary>
        /// Runs on the thread started by Update_Clicked. It checks for updates, refreshes status,
        /// and applies branding and new images only when the status check succeeded. The buttons
        /// are re-enabled at the end in both the success and failure cases.
        /// </summary>
        private void RunUpdateButton()
        {
            Updates.CheckAndUpdate();
            status.Update(false);
            if (!status.Failed)
            {
                Watchman.Branding.RunBrandingUpdates(status.BrandingUpdatedAt);
                Application.Current.Dispatcher.Invoke(new Action(delegate
                {
                    SetImages();
                    UpdateTimestamps();
                }));
            }
            else
            {
                Application.Current.Dispatcher.Invoke(new Action(delegate
                {
                    text_last_status.Text = @"Failed status update check";
                }));
            }
            Application.Current.Dispatcher.Invoke(new Action(delegate
            {
                ChangeButtonEnableStatus(true);
            }));
        }

        /// <summary>
        /// Serializes every row currently shown in the volumes list, not only edited ones, as one
        /// JSON array under Plugins\volumes.
        /// </summary>
        private void UpdateVolumesInRegistry()
        {
            List<Drives> disks = new List<Drives>();
            foreach (Drives d in list_all_volumes.Items) { disks.Add(d); }
            Settings.Update("SystemDrives", JsonConvert.SerializeObject(disks), @"Plugins\volumes");
        }

        /// <summary>
        /// Save is hidden only after a successful write, so a failure leaves the button visible for
        /// another try. The user is also shown a message box.
        /// </summary>
        private void UpdateClientGroup()
        {
            try
            {
                Settings.Update("ClientGroup", textbox_group.Text);
                clientgroup_save_button.Visibility = Visibility.Hidden;
            }
            catch (SystemException ex)
            {
                Logger.Write(module:"ERROR", message:"Could not save ClientGroup from Control Panel " + ex.Message);
                MessageBox.Show("The ClientGroup could not be saved");
            }
        }

        /// <summary>
        /// Builds the plugin tab from the manifest settings. ReadManifests sorts them by RegKey, so
        /// equal keys are next to each other and a new titled panel starts whenever the key
        /// changes. For example, keys a, a, b give panel a with two rows and panel b with one row.
        /// Any exception hides the whole plugin panel and sets showDynamic false.
        /// </summary>
        private void CreateSettings()
        {
            try
            {
                StackPanel newStack = null;
                string previous = "";

                // Resetting these flags lets a rebuild create the services and processes grids
                // again.
                processesCreated = false;
                serviceCreated = false;

                plugins.Children.Clear();
                foreach (VarSettings v in ReadManifests())
                {
                    if (v.RegKey != previous)
                    {
                        previous = v.RegKey;
                        NewTitle(v.RegKey, out newStack);
                    }
                    AddPlugin(v, ref newStack);
                }
            }
            catch (Exception ex)
            {
                Logger.Write("ERROR", "Unexpected error creating dynamic panel. Hiding. " + ex.ToString());
                pluginsPanel.Visibility = Visibility.Collapsed;
                showDynamic = false;
            }
        }

        /// <summary>
        /// Reads manifest.json from each subfolder of both plugin directories as a list of
        /// manifests. It keeps only settings with a non-blank RegKey, Text and Type, logging a
        /// warning for the rest. A bad manifest skips only its own folder, and a missing directory
        /// only itself.
        /// </summary>
        private VarSettings[] ReadManifests()
        {
            List<VarSettings> setting = new List<VarSettings>();
            try
            {
                foreach (string directory in pluginDirectories)
                {
                    if (directory.Contains("customplugins"))
                        Logger.Write("INFO", "Loading settings for custom plugins");
                    try
                    {
                        var folders = Directory.GetDirectories(directory);
                        foreach (string folder in folders)
                        {
                            try
                            {
                                var manifests = JsonConvert.DeserializeObject<List<Manifest>>(File.ReadAllText(folder + @"\manifest.json"));
                                foreach (Manifest m in manifests.Where(m => m.VarSettings != null))
                                {
                                    foreach (VarSettings v in m.VarSettings)
                                    {
                                        if (!String.IsNullOrWhiteSpace(v.RegKey) && !String.IsNullOrWhiteSpace(v.Text) && !String.IsNullOrWhiteSpace(v.Type))
                                        {
                                            setting.Add(v);
                                        }
                                        else
                                        {
                                            Logger.Write("WARN", $"{m.name}'s dynamic settings did not include required data. Ensure Manifest has VarSettings that includes RegKey, Text, and Type");
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                Logger.Write("WARN", $"Could not read plugin manifest index.json for: {ex.Message}");
                            }
                        }
                    }
                    catch
                    {
                        Logger.Write("INFO", @directory + " was not found, skipping");
                    }

                }
            }
            catch (Exception ex)
            {
                Logger.Write("ERROR", "Unexpected error while trying to read manifests for settings. Error: " + ex.Message);
                // If the outer loop fails unexpectedly, the services and processes grids are still
                // offered through these two built-in entries.
                setting.Add(new VarSettings(Width: 50) { RegKey = "services", Value = "services", Text = "", Type = "Services" });
                setting.Add(new VarSettings(Width: 50) { RegKey = "processes", Value = "processes", Text = "", Type = "Processes" });
            }

            // OrderBy is a stable sort, so settings under the same RegKey keep their manifest
            // order. CreateSettings relies on this grouping.
            return setting.OrderBy(x => x.RegKey).ToArray();
        }

        /// <summary>
        /// The panel is named after the RegKey and starts collapsed. The same name goes into
        /// plugin_dropdown, and Plugin_Dropdown_Changed matches the two to decide which panel is
        /// visible.
        /// </summary>
        private void NewTitle(string name, out StackPanel pluginPanel)
        {
            pluginPanel = new StackPanel
            {
                Name = name,
                Margin = new Thickness(0, 10, 0, 0),
                Visibility = Visibility.Collapsed
            };
            plugin_dropdown.Items.Add(name);
            plugins.Children.Add(pluginPanel);
        }

        /// <summary>
        /// Builds one horizontal row for a setting and adds it to the current plugin panel. Unknown
        /// types are logged and dropped without adding a row.
        /// </summary>
        private void AddPlugin(VarSettings setting, ref StackPanel pluginPanel)
        {
            try
            {
                StackPanel newStack = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Margin = new Thickness(5)
                };
                // Text is split at ';' into a label before the control and an optional label after
                // it. For example, "Warn after;days" gives "Warn after", the control, then "days".
                string[] parts = setting.Text.Split(';');

                // ToUpper makes the type match case-insensitive, so "checkbox" and "CheckBox" both
                // give a checkbox.
                switch (setting.Type.ToUpper())
                {
                    case "CHECKBOX":
                        AddCheckBox(setting, ref newStack, parts);
                        break;
                    case "DROPDOWN":
                        AddDropDown(setting, ref newStack, parts);
                        break;
                    case "INPUT":
                        AddInput(setting, ref newStack, parts);
                        break;
                    case "LABEL":
                        AddLabel(setting, ref newStack, parts);
                        break;
                    case "SERVICES":
                        // The grid rows bring their own spacing, so the panel's top margin is
                        // removed.
                        pluginPanel.Margin = new Thickness(0);
                        AddServices(setting, ref newStack);
                        break;
                    case "PROCESSES":
                        pluginPanel.Margin = new Thickness(0);
                        AddProcesses(setting, ref newStack);
                        break;
                    default:
                        Logger.Write("ERROR", "Invalid control type for setting: " + setting.Text + ". Type found: " + setting.Type);
                        return;
                }

                pluginPanel.Children.Add(newStack);
            }
            catch (Exception ex)
            {
                Logger.Write("ERROR", "Error while creating a new VarSetting item. Error: " + ex.ToString());
                return;
            }
        }

        private Label CreatePre(bool enabled, string preString)
        {
            return new Label
            {
                Content = preString,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = enabled ? Brushes.Black : Brushes.Gray
            };
        }

        /// <summary>
        /// The box is ticked when the stored value is "1". IsChecked is set in the initializer
        /// before the handlers are attached, so loading the value does not write it back. After
        /// that, ticking writes "1" and unticking writes "0".
        /// </summary>
        private void AddCheckBox(VarSettings setting, ref StackPanel newStack, string[] parts)
        {
            CheckBox newCheckBox = new CheckBox()
            {
                Margin = new Thickness(2, 0, 2, 0),
                VerticalAlignment = VerticalAlignment.Center,
                IsChecked = PluginHelper.Settings.Load(setting.RegKey, setting.Value, setting.Default) == "1",
                IsEnabled = setting.Enabled
            };
            newCheckBox.Checked += (o, e) => { PluginHelper.Settings.Update(setting.RegKey, setting.Value, "1"); };
            newCheckBox.Unchecked += (o, e) => { PluginHelper.Settings.Update(setting.RegKey, setting.Value, "0"); };

            newStack.Children.Add(CreatePre(setting.Enabled, parts[0]));
            newStack.Children.Add(newCheckBox);
            if (parts.Length > 1) { newStack.Children.Add(CreatePost(setting.Enabled, parts[1])); }
        }

        /// <summary>
        /// The stored value preselects an item only if it parses as an integer. For example, stored
        /// "7" selects the item whose content is "7", while stored "high" leaves nothing selected.
        /// The handler is attached after the preselection, so only user choices are saved.
        /// </summary>
        private void AddDropDown(VarSettings setting, ref StackPanel newStack, string[] parts)
        {
            ComboBox newDropDown = new ComboBox()
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                Height = 20,
                SelectedValuePath = "Content",
                IsEnabled = setting.Enabled
            };

            foreach (string i in setting.Values) { newDropDown.Items.Add(new ComboBoxItem { Content = i }); }

            int selected;
            if (Int32.TryParse(PluginHelper.Settings.Load(setting.RegKey, setting.Value, setting.Default), out selected))
            {
                newDropDown.SelectedValue = selected.ToString();
            }
            newDropDown.SelectionChanged += (o, e) =>
            {
                // The saved value is the chosen item's content text, taken from one of
                // setting.Values.
                string val = ((ComboBoxItem)((ComboBox)o).SelectedItem).Content.ToString();
                PluginHelper.Settings.Update(setting.RegKey, setting.Value, val);
            };

            newStack.Children.Add(CreatePre(setting.Enabled, parts[0]));
            newStack.Children.Add(newDropDown);
            if (parts.Length > 1) { newStack.Children.Add(CreatePost(setting.Enabled, parts[1])); }
        }

        /// <summary>
        /// Text is set before the TextChanged handler is attached, so loading the stored value does
        /// not reveal the Save button. Any edit reveals it, and clicking Save writes the current
        /// text and hides it again. The suffix label, if any, sits between the box and the Save
        /// button.
        /// </summary>
        private void AddInput(VarSettings setting, ref StackPanel newStack, string [] parts)
        {
            TextBox newBox = new TextBox()
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center,
                Width = setting.Width, Height = 20,
                Text = PluginHelper.Settings.Load(setting.RegKey, setting.Value, setting.Default),
                IsEnabled = setting.Enabled
            };
            Button saveBtn = new Button()
            {
                VerticalAlignment = VerticalAlignment.Center,
                Width = 50, Height = 20, Content = "Save",
                Margin = new Thickness(5, 0, 0, 0),
                Visibility = Visibility.Collapsed
            };
            newBox.TextChanged += delegate(object o, System.Windows.Controls.TextChangedEventArgs e)
            {
                Application.Current.Dispatcher.Invoke(new Action(delegate
                {
                    saveBtn.Visibility = Visibility.Visible;
                }));
            };
            saveBtn.Click += delegate
            {
                PluginHelper.Settings.Update(setting.RegKey, setting.Value, newBox.Text);
                Application.Current.Dispatcher.Invoke(new Action(delegate
                {
                    saveBtn.Visibility = Visibility.Collapsed;
                }));
            };
            newStack.Children.Add(CreatePre(setting.Enabled, parts[0]));
            newStack.Children.Add(newBox);
            if (parts.Length > 1) { newStack.Children.Add(CreatePost(setting.Enabled, parts[1]));}
            newStack.Children.Add(saveBtn);
        }

        /// <summary>
        /// Read-only row: the prefix, then the stored value, then the suffix, joined into a single
        /// label.
        /// </summary>
        private void AddLabel(VarSettings setting, ref StackPanel newStack, string[] parts)
        {
            Label text = new Label()
            {
                VerticalAlignment = VerticalAlignment.Center,
                IsEnabled = setting.Enabled,
                Foreground = setting.Enabled ? Brushes.Black : Brushes.Gray
            };

            text.Content = parts[0];
            text.Content += PluginHelper.Settings.Load(setting.RegKey, setting.Value, null);
            if (parts.Length > 1) { text.Content += parts[1]; }

            newStack.Children.Add(text);
        }

        private Label CreatePost(bool enabled, string endString)
        {
            return new Label
            {
                Content = endString,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = enabled ? Brushes.Black : Brushes.Gray
            };
        }

        /// <summary>
        /// Only the first PROCESSES entry builds the grid. Later ones are ignored because of
        /// processesCreated. The saved list is loaded from the setting's RegKey and Value, a grid
        /// with +/- buttons is built, and then live status is filled in, which also saves the list.
        /// </summary>
        private void AddProcesses(VarSettings setting, ref StackPanel newStack)
        {
            if (!processesCreated)
            {
                newStack.Orientation = Orientation.Vertical;
                newStack.Margin = new Thickness(0);
                try
                {
                    listOfProcesses = JsonConvert.DeserializeObject<ObservableCollection<Processes>>(PluginHelper.Settings.Load(setting.RegKey, setting.Value, null));
                    // A blank or "null" stored value deserializes to null, and Count() then
                    // throws. This sends that case into the catch, which replaces it with an empty
                    // collection.
                    int count = listOfProcesses.Count();
                }
                catch (Exception ex)
                {
                    Logger.Write("WARN", "Could not find registry key for plugins. Recreating default (normal on first run). Error: " + ex.Message);
                    listOfProcesses = new ObservableCollection<Processes>();
                }

                processGrid = new DataGrid
                {
                    ItemsSource = listOfProcesses,
                    HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    Height = 255,
                    Width = 375,
                    Margin = new Thickness(0, 5, 5, 0),
                    CanUserAddRows = false,
                    GridLinesVisibility = DataGridGridLinesVisibility.None,
                    AreRowDetailsFrozen = true,
                    AlternatingRowBackground = new SolidColorBrush(Color.FromScRgb(255, 243, 243, 243)),
                    CanUserResizeRows = false,
                    AutoGenerateColumns = false,
                    SelectionMode = DataGridSelectionMode.Extended,
                    CanUserSortColumns = true,
                };

                var txtCol = new DataGridTextColumn { Header = "Process Name", Width = 110, Binding = new Binding("Name"), IsReadOnly = true};
                processGrid.Columns.Add(txtCol);

                // The Monitor and Critical cells come from the monitor_field and critical_field
                // templates in the window resources. Main.FindResource throws if either is
                // missing.
                var monCol = new DataGridTemplateColumn { Header = "Monitor", Width = 55, CellTemplate = (DataTemplate)Main.FindResource("monitor_field") };
                processGrid.Columns.Add(monCol);

                var disCol = new DataGridTemplateColumn { Header = "Critical", Width = 50, CellTemplate = (DataTemplate)Main.FindResource("critical_field") };
                processGrid.Columns.Add(disCol);

                var typeCol = new DataGridTextColumn { Header = "Responding", Width = 80, Binding = new Binding("Responding"), IsReadOnly = true};
                processGrid.Columns.Add(typeCol);

                var priorityCol = new DataGridTextColumn { Header = "Priority", Width = 70, Binding = new Binding("PriorityClass"), IsReadOnly = true};
                processGrid.Columns.Add(priorityCol);

                newStack.Children.Add(processGrid);

                StackPanel newButtonsStack = new StackPanel
                {
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Margin = new Thickness(20, 5, 8, 0),
                    Orientation = System.Windows.Controls.Orientation.Horizontal,
                };
                Button getButton = new Button()
                {
                    Content = "+",
                    Height = 23,
                    Width = 23,
                    Margin = new Thickness(0, 0, 10, 0)
                };
                getButton.Click += GetProcessesButtonClicked;
                Button delButton = new Button()
                {
                    Content = "-",
                    Height = 23,
                    Width = 23
                };
                delButton.Click += RemoveProcess;
                newButtonsStack.Children.Add(getButton);
                newButtonsStack.Children.Add(delButton);
                newStack.Children.Add(newButtonsStack);
                processesCreated = true;
                InitializeProcessesStatus();
            }
        }

        /// <summary>
        /// Mirrors AddProcesses for services. The first SERVICES entry builds the grid from the
        /// saved JSON, with columns for display name, monitor, critical, status and startup type,
        /// then fills in the missing details and saves.
        /// </summary>
        private void AddServices(VarSettings setting, ref StackPanel newStack)
        {
            if (!serviceCreated)
            {
                newStack.Orientation = Orientation.Vertical;
                newStack.Margin = new Thickness(0);
                try
                {
                    listOfServices = JsonConvert.DeserializeObject<ObservableCollection<Services>>(PluginHelper.Settings.Load(setting.RegKey, setting.Value, null));
                    // Count() turns a null result, from a blank or "null" stored value, into an
                    // exception so the catch swaps in an empty list.
                    int count = listOfServices.Count();
                }
                catch (Exception ex)
                {
                    Logger.Write("WARN", "Could not find registry key for plugins. Recreating default (normal on first run). Error: " + ex.Message);
                    listOfServices = new ObservableCollection<Services>();
                }

                serviceGrid = new DataGrid
                {
                    ItemsSource = listOfServices,
                    HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    Height = 255,
                    Width = 375,
                    Margin = new Thickness(0, 5, 5, 0),
                    CanUserAddRows = false,
                    GridLinesVisibility = DataGridGridLinesVisibility.None,
                    AreRowDetailsFrozen = true,
                    AlternatingRowBackground = new SolidColorBrush(Color.FromScRgb(255, 243, 243, 243)),
                    CanUserResizeRows = false,
                    AutoGenerateColumns = false,
                    SelectionMode = DataGridSelectionMode.Extended,
                    CanUserSortColumns = true,
                };

                var txtCol = new DataGridTextColumn { Header = "Service Name", Width = 90, Binding = new Binding("DisplayName"), IsReadOnly = true};
                serviceGrid.Columns.Add(txtCol);

                var monCol = new DataGridTemplateColumn { Header = "Monitor", Width = 55, CellTemplate = (DataTemplate)Main.FindResource("monitor_field") };
                serviceGrid.Columns.Add(monCol);

                var disCol = new DataGridTemplateColumn { Header = "Critical", Width = 50, CellTemplate = (DataTemplate)Main.FindResource("critical_field") };
                serviceGrid.Columns.Add(disCol);

                var passCol = new DataGridTextColumn { Header = "Current Status", Width = 90, Binding = new Binding("Status"), IsReadOnly = true};
                serviceGrid.Columns.Add(passCol);

                var typeCol = new DataGridTextColumn { Header = "Startup Type", Width = 80, Binding = new Binding("Startup"), IsReadOnly = true};
                serviceGrid.Columns.Add(typeCol);

                newStack.Children.Add(serviceGrid);

                StackPanel newButtonsStack = new StackPanel
                {
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Margin = new Thickness(20, 5, 8, 0),
                    Orientation = System.Windows.Controls.Orientation.Horizontal,
                };
                Button getButton = new Button()
                {
                    Content = "+",
                    Height = 23,
                    Width = 23,
                    Margin = new Thickness(0, 0, 10, 0)
                };
                getButton.Click += GetServicesButtonClicked;
                Button delButton = new Button()
                {
                    Content = "-",
                    Height = 23,
                    Width = 23
                };
                delButton.Click += RemoveServices;
                newButtonsStack.Children.Add(getButton);
                newButtonsStack.Children.Add(delButton);
                newStack.Children.Add(newButtonsStack);
                serviceCreated = true;
                InitializeServiceStatus();
            }
        }
        #endregion

        #region Event Handlers
        /// <summary>
        /// The panel is switched only when it is not already showing, which avoids resetting the
        /// styles for nothing.
        /// </summary>
        private void Btn_general_Clicked(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (generalPanel.Visibility == Visibility.Collapsed)
                SwitchPanel(Panels.General);
        }

        private void Btn_advanced_Clicked(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (operationPanel.Visibility == Visibility.Collapsed)
                SwitchPanel(Panels.Operations);
        }

        private void Btn_plugins_Clicked(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (pluginsPanel.Visibility == Visibility.Collapsed)
                SwitchPanel(Panels.Plugins);
        }

        private void Open_wm_computer_page()
        {
            try
            {
                if (System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.LeftAlt) || System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.RightAlt))
                {
                    Settings.Load("Subdomain", "");
                    string clientID = Settings.Load("ClientID", "");
                    Process.Start("https://" + Settings.Load("ReportAddress", "") + "/computers/" + clientID);
                }
            }
            catch (SystemException ex)
            {
                Logger.Write(module:"ERROR", message:"Could not launch computer page" + ex);
            }
        }

        /// <summary>
        /// Polling is stopped so GetService cannot overwrite the "Starting" label while the start
        /// runs on a background thread. CompletedServiceStartAttempt restarts it.
        /// </summary>
        private void Start_service(object sender, RoutedEventArgs e)
        {
            serviceTimer.Stop();
            service_status.Content = "Starting";
            service_status.Foreground = Brushes.Black;
            start_service_group.Visibility = Visibility.Hidden;
            Thread serviceThread = new Thread(() =>
            {
                Thread.CurrentThread.IsBackground = true;
                AttemptToStartService();                
            });
            serviceThread.Start();
        }

        private void Logo_clicked(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            Open_wm_computer_page();
        }

        /// <summary>
        /// Static, so it can be attached to the hyperlink built in PopulateFromStatus. It opens the
        /// link's address with the shell's default handler.
        /// </summary>
        public static void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            Process.Start(e.Uri.ToString());
        }

        /// <summary>
        /// Re-enables the buttons, stops updateButtonTimer so this runs once per start, and
        /// refreshes the timestamps.
        /// </summary>
        private void EnableUpdateButton(object sender, EventArgs e)
        {
            ChangeButtonEnableStatus(true);
            updateButtonTimer.Stop();
            UpdateTimestamps();
        }

        private void Check_warn_if_not_backed_up_Checked(object sender, RoutedEventArgs e)
        {
            Settings.Update("MonitorBackups", "1");
        }

        private void Check_warn_if_not_backed_up_Unchecked(object sender, RoutedEventArgs e)
        {
            Settings.Update("MonitorBackups", "0");
        }

        private void Dropdown_backup_warn_days_Changed(object sender, RoutedEventArgs e)
        {
            string value = ((ComboBoxItem)dropdown_backup_warn_days.SelectedItem).Content.ToString();
            Settings.Update("BackupWarnInterval", value);
        }

        private void Check_for_settings_changed(object sender, RoutedEventArgs e)
        {
            Settings.Update("AutoUpdateSettings", check_for_settings.IsChecked.Value ? "1" : "0");
        }

        /// <summary>
        /// The stored flag is inverted: enabling SSL stores UseHTTP "0", and disabling it stores
        /// "1".
        /// </summary>
        private void Enable_ssl(object sender, RoutedEventArgs e)
        {
            Settings.Update("UseHTTP", "0");
        }

        private void Disable_ssl(object sender, RoutedEventArgs e)
        {
            Settings.Update("UseHTTP", "1");
        }



        private void Dropdown_windows_intrevals_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            string value = ((ComboBoxItem)dropdown_windows_intrevals.SelectedItem).Content.ToString();
            Settings.Update("DaysBeforeAlert", value, @"Plugins\windows_update");
        }

        private void Dropdown_warn_if_full_percent_Changed(object sender, SelectionChangedEventArgs e)
        {
            UpdateVolumesInRegistry();
        }

        /// <summary>
        /// The update runs off the UI thread. The buttons are disabled with the loader straight
        /// away, and RunUpdateButton enables them again when it finishes.
        /// </summary>
        private void Update_Clicked(object sender, RoutedEventArgs e)
        {
            Thread UpdateThread = new Thread(() => { RunUpdateButton(); });
            UpdateThread.Start();
            ChangeButtonEnableStatus(false, true);
        }

        private void Enable_check_for_updates(object sender, RoutedEventArgs e)
        {
            Settings.Update("AutoUpdateEnabled", "1");
            // The update button copies the report button's current state, so it follows the same
            // forceRun, service and warning gates.
            btn_update.IsEnabled = btn_report_status.IsEnabled;
        }

        private void Disable_check_for_updates(object sender, RoutedEventArgs e)
        {
            Settings.Update("AutoUpdateEnabled", "0");
            btn_update.IsEnabled = false;
        }

        /// <summary>
        /// Writes "0" and then "1" to ForceRun, more than one second apart, with the loaders shown.
        /// While ignoreFirstSet is true, change events seen by the watcher are skipped. Once the
        /// flag clears, a later event or poll that reads "1" keeps the buttons disabled until
        /// ForceRun returns to "0". The sleep blocks the UI thread for those 1.1 seconds.
        /// </summary>
        private void Report_Status_Clicked(object sender, RoutedEventArgs e)
        {
            ChangeButtonEnableStatus(false, true);
            ignoreFirstSet = true;
            
            Settings.Update("ForceRun", "0");
            Thread.Sleep(1100);
            Settings.Update("ForceRun", "1");

            ignoreFirstSet = false;
        }

        private void Reboot_notice_Click(object sender, RoutedEventArgs e)
        {
            Settings.Update("Enabled", reboot_notice.IsChecked.Value ? "1" : "0", @"Plugins\RebootNotice");
        }

        private void RAM_notice_click(object sender, RoutedEventArgs e)
        {
            Settings.Update("ReportRAMChanges", ram_notice.IsChecked.Value ? "1" : "0", @"Plugins\VM");
        }

        /// <summary>
        /// Any key reveals the ClientGroup Save button. Enter or Return saves at once.
        /// </summary>
        private void Input_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            clientgroup_save_button.Visibility = Visibility.Visible;
            if (e.Key == System.Windows.Input.Key.Enter || e.Key == System.Windows.Input.Key.Return)
            {
                UpdateClientGroup();
            }
        }

        private void Button_group_save_click(object sender, RoutedEventArgs e)
        {
            UpdateClientGroup();
        }

        /// <summary>
        /// After the confirmation dialog, Uninstall.exe is started with no window. "skipLastReport"
        /// is passed when the user did not choose to send a last report. Then this process exits
        /// straight away with code 0.
        /// </summary>
        private void Uninstall_Click(object sender, RoutedEventArgs e)
        {
            UninstallConfirmationWindow confirmation = new UninstallConfirmationWindow(CreateImage(IMAGE_PATH));
            confirmation.ShowDialog();
            if (confirmation.Continue)
            {
                Logger.Write(module:"DEBUG", message:"Uninstalling through Control Panel GUI. Send last report? " + confirmation.lastReport);
                ProcessStartInfo startInfo = new ProcessStartInfo(Settings.WorkingDirectory + @"\Uninstall.exe");
                if (!confirmation.lastReport) startInfo.Arguments = "skipLastReport";
                startInfo.UseShellExecute = false; startInfo.CreateNoWindow = true;
                Process.Start(startInfo);
                Environment.Exit(0);
            }
        }

        private void CheckBox_Click(object sender, RoutedEventArgs e)
        {
            UpdateVolumesInRegistry();
        }

        /// <summary>
        /// Saves the whole SMART drive list, bound to list_all_smart, as JSON each time a SMART
        /// checkbox is clicked.
        /// </summary>
        private void SMART_Click(object sender, RoutedEventArgs e)
        {
            PluginHelper.Settings.Update("SMART", "SMARTDrives", JsonConvert.SerializeObject(listOfSMARTDrives).ToString());
        }

        /// <summary>
        /// Shows only the plugin panel whose Name equals the selected dropdown text and collapses
        /// all the others.
        /// </summary>
        private void Plugin_Dropdown_Changed(object sender, RoutedEventArgs e)
        {
            foreach (StackPanel p in plugins.Children)
            {
                p.Visibility = (plugin_dropdown.SelectedItem.ToString() == p.Name) ? Visibility.Visible : Visibility.Collapsed;
            }
        }
        
        /// <summary>
        /// Overwrites the stored processes JSON with the whole current list. The arguments are not
        /// used.
        /// </summary>
        public void UpdateProcesses(object sender, RoutedEventArgs e)
        {
            PluginHelper.Settings.Update("processes", "processes", JsonConvert.SerializeObject(listOfProcesses));
        }

        /// <summary>
        /// The selector gets the current list. Each chosen name is added with fixed initial flags,
        /// and then InitializeProcessesStatus fills in live details and saves the list.
        /// </summary>
        public void GetProcessesButtonClicked(object sender, RoutedEventArgs e)
        {
            ProcessSelector processSelector = new ProcessSelector(listOfProcesses);
            processSelector.ShowDialog();

            if (processSelector.Success)
            {
                foreach (string p in processSelector.selectedProcesses)
                {
                    listOfProcesses.Add(new Processes(p, true, false, false, true, ""));
                }
                InitializeProcessesStatus();
                listOfProcesses.OrderBy(x => x.Name);
            }
        }

        /// <summary>
        /// The selected rows are copied first because removing items from the collection changes
        /// the grid's SelectedItems while it is being enumerated. The shorter list is saved
        /// afterwards.
        /// </summary>
        public void RemoveProcess(object sender, RoutedEventArgs e)
        {
            List<Processes> selectedItems = new List<Processes>();
            foreach (var item in processGrid.SelectedItems)
            {
                Processes cp = item as Processes;
                if (cp != null) { selectedItems.Add(cp); }
            }
            foreach (Processes p in selectedItems)
            {
                listOfProcesses.Remove(p);
            }
            UpdateProcesses(sender, e);
        }

        public void UpdateServices(object sender, RoutedEventArgs e)
        {
            PluginHelper.Settings.Update("services", "services", JsonConvert.SerializeObject(listOfServices));
        }

        /// <summary>
        /// Each chosen controller becomes a new entry with its service name and display name and a
        /// null status. InitializeServiceStatus then fills the status and startup type and saves
        /// the list.
        /// </summary>
        public void GetServicesButtonClicked(object sender, RoutedEventArgs e)
        {
            ServiceSelector serviceSelector = new ServiceSelector(listOfServices);
            serviceSelector.ShowDialog();

            if (serviceSelector.Success)
            {
                foreach (ServiceController s in serviceSelector.selectedServices)
                {
                    listOfServices.Add(new Services(s.ServiceName, true, false, false, s.DisplayName, null, ""));
                }
                InitializeServiceStatus();

                listOfServices.OrderBy(x => x.DisplayName);
            }
        }

        /// <summary>
        /// As in RemoveProcess, the selection is copied before removal so SelectedItems is not
        /// enumerated while it changes. The list is saved afterwards.
        /// </summary>
        public void RemoveServices(object sender, RoutedEventArgs e)
        {
            List<Services> selectedItems = new List<Services>();
            foreach (var item in serviceGrid.SelectedItems)
            {
                Services cs = item as Services;
                if (cs != null) { selectedItems.Add(cs); }
            }
            foreach (Services s in selectedItems)
            {
                listOfServices.Remove(s);
            }
            UpdateServices(sender, e);
        }

        #endregion

        #region Panel Population

        /// <summary>
        /// Refreshes the failed-report warning and creates the service controller and the polling
        /// timer. The timer has AutoReset off, and its handler re-enables it only after GetService
        /// runs on the dispatcher, so polls never overlap. Contact details come from status when it
        /// did not fail, and otherwise a placeholder is shown.
        /// </summary>
        private void PopulateSideBar()
        {
            try
            {
                UpdateFailedReportWarning();
                sc = new ServiceController("MonitoringClient");
                serviceTimer = new System.Timers.Timer { Interval = TIME_BETWEEN_TRIES, AutoReset = false };
                serviceTimer.Elapsed += delegate
                {
                    Application.Current.Dispatcher.Invoke(new Action(delegate
                    {
                        GetService();
                        serviceTimer.Enabled = true;
                    }));
                };
            }
            catch (Exception ex)
            {
                Logger.Write(module:"ERROR", message:"Error getting current service status: " + ex.Message);
                service_status.Content = "Not found";
                service_status.Foreground = Brushes.Red;
            }

            if (!status.Failed)
            {
                PopulateFromStatus();
            }
            else
            {
                text_contact_info.Inlines.Clear();
                text_contact_info.Inlines.Add("Information will be populated after first report\n");
            }

        }

        private void PopulateFromStatus()
        {
            try
            {

                if (!String.IsNullOrWhiteSpace(status.SupporGreeting))
                {
                    contact_url_prefix_text.Inlines.Clear();
                    contact_url_prefix_text.Inlines.Add(status.SupporGreeting);
                }

                if (!String.IsNullOrWhiteSpace(status.ContactMenuTitle))
                {
                    text_contact_info.Inlines.Clear();
                    text_contact_info.Inlines.Add(status.ContactMenuTitle + "\n");
                }

                try
                {
                    string urlData = status.SupportURL;
                    var hyperlink = new System.Windows.Documents.Hyperlink() { NavigateUri = new Uri(urlData) };
                    urlData = urlData.Replace("http://", "");
                    urlData = urlData.Replace("http:\\\\", "");
                    urlData = urlData.Replace("mailto:", "");
                    urlData = urlData.Replace("www.", "");
                    hyperlink.Inlines.Add(urlData);
                    hyperlink.RequestNavigate += Hyperlink_RequestNavigate;
                    text_contact_info.Inlines.Add(hyperlink);
                }
                catch
                {
                    Logger.Write(module:"ERROR", message:"Control panel failed to parse URL");
                }
            }
            catch (Exception e)
            {
                Logger.Write(module:"DEBUG", message:"General failure when updating sidebar status objects. " + e.Message);
            }
        }

        /// <summary>
        /// Loads every general and advanced control from settings, then enables the sidebar
        /// buttons. showDynamic is set before CreateSettings, which can turn it off. The first
        /// plugin is preselected and the General panel is shown last.
        /// </summary>
        private void PopulateMainField()
        {
            errorPanel.Visibility = Visibility.Collapsed;
            btn_general.Style = aButton;
            btn_general.IsEnabled = true;
            btn_advanced.IsEnabled = true;
            btn_plugins.IsEnabled = true;
            check_warn_if_not_backed_up.IsChecked = Settings.Load("MonitorBackups", "") == "1";
            dropdown_backup_warn_days.SelectedValue = Settings.Load("BackupWarnInterval", "");
            // Uses the Plugins\windows_update subkey, with "1" as the value when none is stored.
            dropdown_windows_intrevals.SelectedValue = Settings.LoadSubKey(@"Plugins\windows_update", "DaysBeforeAlert", "1");
            GenerateVolumesDataGrid();
            // Inlines.Add appends, so the version line is added again each time this method runs.
            text_version_numer.Inlines.Add("Version: " + Settings.Load("Version", ""));
            check_for_updates.IsChecked = Settings.Load("AutoUpdateEnabled", "") == "1";
            check_for_settings.IsChecked = Settings.Load("AutoUpdateSettings", "") == "1";
            UpdateTimestamps();
            reboot_notice.IsChecked = PluginHelper.Settings.Load("RebootNotice", "Enabled", "0") == "1";
            ram_notice.IsChecked = PluginHelper.Settings.Load("VM", "ReportRAMChanges", "1") == "1";
            textbox_group.Text = Settings.Load("ClientGroup", "");
            clientgroup_save_button.Visibility = Visibility.Hidden;
            showDynamic = true;
            CreateSettings();
            plugin_dropdown.SelectedIndex = 0;
            SwitchPanel(Panels.General);
        }

        private void PopulateError()
        {
            SwitchPanel(Panels.Error);
        }

        #endregion

        /// <summary>
        /// Combines the saved drive list with the drives currently present. First it adds ready
        /// drives with a name, using their volume label. Then it adds any logical drive still
        /// missing, with an empty label. New drives get the defaults false, "90%", false. For
        /// example, with C:\ saved, D:\ ready and E:\ not ready, the list is the saved C:\, a new
        /// D:\ with its label, and a new E:\ without one.
        /// </summary>
        private void GenerateVolumesDataGrid()
        {
            try
            {
                List<Drives> systemDrives = JsonConvert.DeserializeObject<List<Drives>>(Settings.LoadSubKey(@"Plugins\volumes", "SystemDrives", null));

                DriveInfo[] currentDrives = DriveInfo.GetDrives();
                ObservableCollection<Drives> displayDrives = new ObservableCollection<Drives>();

                foreach (DriveInfo d in currentDrives) 
                { 
                    if (d.IsReady && !String.IsNullOrWhiteSpace(d.Name) && Drives.GetIndexForDrive(d.Name, systemDrives) == -1)
                    {
                        systemDrives.Add(new Drives(d.Name, false, "90%", false, d.VolumeLabel));
                    }
                }

                string[] logicalDrives = Directory.GetLogicalDrives();

                foreach (string drive in logicalDrives)
                {
                    if (Drives.GetIndexForDrive(drive, systemDrives) == -1)
                    {
                        systemDrives.Add(new Drives(drive, false, "90%", false, ""));
                    }
                }

                foreach (Drives d in systemDrives) { displayDrives.Add(d); }
                list_all_volumes.ItemsSource = displayDrives;
            }
            catch (SystemException ex) { Logger.Write(module:"ERROR", message:"Control panel failed to get monitored drive information: " + ex.ToString()); }

            // Loaded separately so a failure in the volumes list does not prevent the SMART list
            // from binding. SMART_Click later saves this same list.
            try
            {
                listOfSMARTDrives = JsonConvert.DeserializeObject<List<SMARTDrives>>(PluginHelper.Settings.Load("SMART", "SMARTDrives", null));
                list_all_smart.ItemsSource = listOfSMARTDrives;
            }
            catch (SystemException ex) { Logger.Write(module:"ERROR", message:"Control panel failed to get smart drive information: " + ex.ToString()); }
        }


    }
}
