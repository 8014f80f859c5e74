/*
 * Owns the tray icon and its two menus, which are built from the status the Watchman client
 * returns after Liquid fills its placeholders. The constructor runs FullStart: it loads the
 * status, ends the process if the menu is disabled, sets the icon and title, starts the ForceRun
 * watcher and builds the menus. All state lives in static fields shared with ItemHandler and
 * Program. RefreshMenu rebuilds RegularMenuStrip and RunMenuStrip, MouseDown picks one of them for
 * the icon, and MouseUp shows it.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Management;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Windows.Forms;
using PluginHelper;
using Watchman;
using Logger = Watchman.Logger;
using Settings = Watchman.Settings;
using WatchmanAPIClient = Watchman.WatchmanAPIClient;

namespace Contact_Menu
{
    class TrayIcon : ApplicationContext
    {
        #region variables
        /// <summary>
        /// Shared with ItemHandler, which assigns its context menu. HideMenu and a failed
        /// StartTrayIcon dispose it and set it to null.
        /// </summary>
        public static NotifyIcon contactMenuIcon = new NotifyIcon();
        /// <summary>
        /// The thread that created the icon. Under Mono the icon and the menus work only from
        /// there, so RefreshMenu, HideMenu and UpdateButtons, called from timer and watcher
        /// threads, run there.
        /// </summary>
        static readonly Thread iconThread = Thread.CurrentThread;
        /// <summary>
        /// Created by the static initializer on the same thread as iconThread. Send through this
        /// context runs the delegate on that thread and blocks the caller until the delegate
        /// finishes.
        /// </summary>
        static readonly WindowsFormsSynchronizationContext iconContext = new WindowsFormsSynchronizationContext();
        /// <summary>
        /// Rebuilt on each refresh. The icon only receives one of the two strips when it is
        /// pressed, through ItemHandler.ShowMenuStrip.
        /// </summary>
        public static ContextMenuStrip RegularMenuStrip;
        public static ContextMenuStrip RunMenuStrip;
        /// <summary>
        /// A single instance is reused by every run menu, so the text, color and image set by
        /// UpdateButtons carry over to each rebuilt strip.
        /// </summary>
        public static ToolStripMenuItem RunButton = new ToolStripMenuItem();
        public static readonly string RUN_REPORT_TEXT = "Click to run report";
        static WatchmanAPIClient.Status Status;
        private static ManagementEventWatcher watcher;
        #endregion

        public TrayIcon()
        {

            try
            {
                FullStart();
                Application.ApplicationExit += OnApplicationExit;
            }
            catch (SystemException ex)
            {
                Logger.Write("ERROR", "Generic contact menu error " + ex.Message);
            }
        }
        public static void ShutdownIfNotEnabled()
        {
            try
            {
                // If the first load failed, Status is null and this throws a
                // NullReferenceException, which is a SystemException: it is logged and the menu
                // keeps running. Kill ends the process at once without raising ApplicationExit, so
                // HideMenu runs first to take the icon off the tray.
                if (!Status.status.Branding_ContactMenu_Enabled || !Status.status.Branding_ContactMenu_Visibility)
                {
                    Logger.Write("INFO", "Contact menu not enabled, shutting down");
                    HideMenu();
                    Process.GetCurrentProcess().Kill();
                }
            }
            catch (SystemException ex)
            {
                Logger.Write("ERROR", "Could not shut down contact menu despite being disabled: " + ex.Message);
            }
        }
        public void FullStart()
        {
            //dependent actions
            UpdateStatus();
            // Order matters: the status must be loaded before this check, and StartTrayIcon then
            // reads its title.
            ShutdownIfNotEnabled();
            try
            {
                //related events
                StartTrayIcon();
                StartWatcher();
                Logger.Write("INFO", "Adding menu options");
                // RefreshMenu reloads the status once more and builds both strips. The icon is
                // made visible only after its handlers are attached.
                RefreshMenu();
                //Events
                contactMenuIcon.MouseUp += ContactMenuIcon_MouseUp;
                //Final visibility

                contactMenuIcon.Visible = true;
                Logger.Write("INFO", "Menu and event handlers created");
            }
            catch (SystemException ex)
            {
                Logger.Write("ERROR", "Contact menu could not be started " + ex);
            }
        }

        private void ContactMenuIcon_MouseUp(object sender, MouseEventArgs e)
        {
            // Invokes NotifyIcon's non-public ShowContextMenu so that a left click opens the menu
            // too. By default only a right click does.
            // Mono's NotifyIcon has no ShowContextMenu: there the strip is shown at the cursor.
            var showContextMenu = typeof(NotifyIcon).GetMethod("ShowContextMenu", BindingFlags.Instance | BindingFlags.NonPublic);
            if (showContextMenu != null) showContextMenu.Invoke(contactMenuIcon, null);
            else contactMenuIcon.ContextMenuStrip.Show(Control.MousePosition);
        }

        static void StartTrayIcon()
        {
            //add tool-tip
            try
            {
                // The icon file lives in the settings working directory. If the file can't be
                // loaded or the status title can't be read, including when Status is null, the
                // icon is disposed and the process is killed.
                contactMenuIcon.Icon = new Icon(Path.GetFullPath(Settings.WorkingDirectory + "\\icon.ico"));
                contactMenuIcon.Text = Status.status.Branding_ContactMenu_Title.ToString();
            }
            catch (SystemException ex)
            {
                Logger.Write("ERROR", "Could not find icon file, quitting: " + ex.Message);
                contactMenuIcon.Dispose();
                contactMenuIcon = null;
                Process.GetCurrentProcess().Kill();
            }
        }
        public static void RefreshMenu()
        {
            if (Thread.CurrentThread != iconThread) { iconContext.Send(s => RefreshMenu(), null); return; }
            // Each refresh reloads the status, may end the process if the menu has been disabled,
            // and replaces both strips with new ones.
            UpdateStatus();
            ShutdownIfNotEnabled();
            RegularMenuStrip = CreateMenu();
            RunMenuStrip = CreateRunMenu();

            // The icon outlives each refresh: detaching first leaves one handler, not one per refresh.
            contactMenuIcon.MouseDown -= ContactMenuIcon_MouseDown;
            contactMenuIcon.MouseDown += ContactMenuIcon_MouseDown;
        }
        private static void ContactMenuIcon_MouseDown(object s, MouseEventArgs e)
        {
            ItemHandler.ShowMenuStrip();
        }
        public static void UpdateStatus()
        {
            try
            {
                // The icon is reloaded on every status update, so a replaced icon file shows on
                // the next refresh. If loading fails, the current icon stays.
                contactMenuIcon.Icon = new Icon(Path.GetFullPath(Settings.WorkingDirectory + "\\icon.ico"));
            }
            catch (Exception ex)
            {
                Logger.Write("ERROR", "Could not retrieve icon:" + ex.Message);
            }
            try
            {
                // On failure Status keeps its previous value, so the menus are rebuilt from the
                // last status that loaded.
                Status = Liquid.Process(new WatchmanAPIClient.Status(false));
            }
            catch (SystemException ex)
            {
                Logger.Write("ERROR", "Could not retrieve status:" + ex);
            }
        }
        public static void HideMenu()
        {
            if (Thread.CurrentThread != iconThread) { iconContext.Send(s => HideMenu(), null); return; }
            try
            {
                // Hiding before disposing removes the icon from the tray; the field is then null.
                contactMenuIcon.Visible = false;
                contactMenuIcon.Dispose();
                contactMenuIcon = null;
            }
            catch
            {
                Logger.Write("INFO", "Could not dispose of the contact menu icon properly");
            }
        }
        /// <summary>
        /// Builds the regular menu: a title, a separator, then one entry per status item. An item
        /// with a URL becomes a link. An item with an application path becomes a launcher, falling
        /// back to the alternate title and URL when the path can't be opened. Otherwise, a BigText
        /// item becomes a LargeText.exe launcher, a title of "-" becomes a separator, and any other
        /// title becomes a gray heading. Each item has its own try, so one bad item is logged and
        /// skipped.
        /// </summary>
        static ContextMenuStrip CreateMenu()
        {
            var ctxMenu = new ContextMenuStrip();

            // Set Title
            var menuTitle = new ToolStripMenuItem(Status.status.Branding_ContactMenu_Title);
            // The title is clickable only when the status carries a branding URL, which TitleClick
            // reads at click time.
            if (!String.IsNullOrWhiteSpace(Status.status.Branding_ContactMenu_URL))
            {
                menuTitle.Click += (s, e) =>
                {
                    TitleClick();
                };
            }

            ctxMenu.Items.Add(menuTitle);
            ctxMenu.Items.Add("-");

            // Add Contact Menu Items
            foreach (var menuItem in Status.status.Branding_ContactMenu_Items)
            {
                try
                {
                    menuTitle = new ToolStripMenuItem();
                    if (String.IsNullOrWhiteSpace(menuItem.URL)) // Doesn't have URL
                    {
                        if (String.IsNullOrWhiteSpace(menuItem.ApplicationPath)) // Doesn't have File Path, is either Big Text or Title
                        {
                            if (menuItem.BigText)
                            {
                                Boolean dial = menuItem.Dialer;
                                menuTitle.Text = menuItem.Title;
                                // ParsePhone may clear dial when no number is found. Example:
                                // BigTextDisplay "Call (555) 123-4567" with Dialer set gives the
                                // argument "(555) 123-4567" in quotes. Text without a number gives
                                // "No number found in text" in quotes, followed by nodial.
                                var parameters = "\"" + ParsePhone(menuItem.BigTextDisplay, ref dial) + "\"" + (dial ? "" : " nodial");
                                menuTitle.Click += (s, e) =>
                                {
                                    ItemHandler.SafeOpen(Settings.WorkingDirectory + "\\LargeText.exe", parameters);
                                };
                                ctxMenu.Items.Add(menuTitle);
                                Logger.Write("INFO", "Added BigTextItem");
                            }
                            else if (menuItem.Title == "-")
                            {
                                ctxMenu.Items.Add("-");
                                Logger.Write("INFO", "Added divider");
                            }
                            else
                            {
                                menuTitle.Text = menuItem.Title;
                                menuTitle.ForeColor = Color.Gray;
                                ctxMenu.Items.Add(menuTitle);
                                Logger.Write("INFO", "Added title: " + menuItem.Title);
                            }
                        }
                        else
                        {
                            // CanOpen expands environment tokens and requires either an existing
                            // file or text that parses as an absolute URL.
                            if (ItemHandler.CanOpen(menuItem.ApplicationPath))
                            {
                                menuTitle.Text = menuItem.Title;
                                menuTitle.Click += (s, e) =>
                                {
                                    ItemHandler.SafeOpen(menuItem.ApplicationPath);
                                };
                                Logger.Write("INFO", "Added Application: " + menuItem.Title + " / " + menuItem.ApplicationPath);
                            }
                            else if (!String.IsNullOrWhiteSpace(menuItem.AlternateTitle))
                            {
                                menuTitle.Text = menuItem.AlternateTitle;
                                Uri result;
                                // UNC share paths such as \\server\share open unchanged. Other
                                // values must parse as absolute URIs and are re-encoded; otherwise
                                // the item stays as text with no click action.
                                if (!ShareLink(menuItem.AlternateURL))
                                {
                                    if (!String.IsNullOrWhiteSpace(menuItem.AlternateURL) &&
                                        Uri.TryCreate(menuItem.AlternateURL, UriKind.Absolute, out result))
                                    {
                                        var encoded = WatchmanEncoding(result);
                                        if (!String.IsNullOrWhiteSpace(encoded))
                                        {
                                            // The encoded form is written back to the item, and
                                            // the click handler reads menuItem.AlternateURL at
                                            // click time. The encoded URL is therefore what opens,
                                            // and the tooltip shows it too.
                                            menuItem.AlternateURL = encoded;
                                        }
                                        menuTitle.Click += (s, e) =>
                                        {
                                            ItemHandler.SafeOpen(menuItem.AlternateURL);
                                        };
                                    }
                                    else
                                    {
                                        Logger.Write("WARN", "Passed AlternativeURL is not a valid uri. Adding as non-clickable link. AlternateURL: " + menuItem.AlternateURL);
                                    }
                                }
                                else
                                {
                                    menuTitle.Click += (s, e) =>
                                    {
                                        ItemHandler.SafeOpen(menuItem.AlternateURL);
                                    };
                                }
                                menuTitle.ToolTipText = menuItem.AlternateURL;
                                Logger.Write("INFO", "Added Alternate Link: " + menuItem.AlternateTitle + " / " + menuItem.AlternateURL);
                            }
                            else
                            {
                                Logger.Write("ERROR", "Could not open app and no alternate link exists");
                            }
                            ctxMenu.Items.Add(menuTitle);
                        }
                    }
                    else // Has URL
                    {
                        // A URL item needs a title; without one, nothing is added for it.
                        if (!String.IsNullOrWhiteSpace(menuItem.Title))
                        {
                            if (!ShareLink(menuItem.URL))
                            {
                                Uri result;
                                // Same rule as for the alternate link: share paths open unchanged,
                                // and parsable URIs are re-encoded and stored back. Anything else
                                // becomes a non-clickable entry with the URL as its tooltip.
                                if (Uri.TryCreate(menuItem.URL, UriKind.Absolute, out result))
                                {
                                    var encoded = WatchmanEncoding(result);
                                    if (!String.IsNullOrWhiteSpace(encoded))
                                    {
                                        menuItem.URL = encoded;
                                    }
                                    menuTitle.Click += (s, e) =>
                                    {
                                        ItemHandler.SafeOpen(menuItem.URL);
                                    };
                                }
                                else
                                {
                                    Logger.Write("WARN", "Passed URL is not a valid uri. Adding as non-clickable link. URL: " + menuItem.URL);
                                }
                            }
                            else
                            {
                                menuTitle.Click += (s, e) =>
                                {
                                    ItemHandler.SafeOpen(menuItem.URL);
                                };
                            }
                            menuTitle.ToolTipText = menuItem.URL;
                            menuTitle.Text = menuItem.Title;
                            ctxMenu.Items.Add(menuTitle);
                            Logger.Write("INFO", "Added URL: " + menuItem.Title + " / " + menuItem.URL);
                        }
                        else
                        {
                            Logger.Write("ERROR", "Could not add Contact menu Item and no alternate found for: " + menuItem.Title);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Write("ERROR", "Error adding Contact Menu item:" + ex);
                }
            }

            return ctxMenu;
        }
        /// <summary>
        /// Builds the strip shown when Ctrl is held on mouse down, holding only the shared
        /// RunButton. Only the text is reset to the idle label here; color and image are left as
        /// UpdateButtons last set them.
        /// </summary>
        public static ContextMenuStrip CreateRunMenu()
        {
            var ctxMenu = new ContextMenuStrip();
            RunButton.Text = RUN_REPORT_TEXT;
            // RunButton is shared by every rebuilt menu: detaching first leaves one handler, not one per rebuild.
            RunButton.Click -= RunButton_Click;
            RunButton.Click += RunButton_Click;

            ctxMenu.Items.Add(RunButton);
            return ctxMenu;
        }
        private static void RunButton_Click(object s, EventArgs e)
        {
            ItemHandler.RunReport(s);
        }
        public void OnApplicationExit(object sender, EventArgs e)
        {
            Logger.Write("INFO", "Shutdown requested");
            HideMenu();
            Contact_Menu.Program.Close();
        }
        public static void TitleClick()
        {
            if (Control.ModifierKeys == Keys.Control)
            {
                ItemHandler.SafeOpen("https://" + Settings.Load("ReportAddress", "") + "/computers/" + Settings.Load("ClientID", ""));
                return;
            }
            ItemHandler.SafeOpen(Status.status.Branding_ContactMenu_URL);
        }

        public static void StartWatcher()
        {
            // WMI raises an event whenever the ForceRun value under HKLM\SOFTWARE\MonitoringClient
            // changes. The doubled backslashes in the C# string become the escaped backslash that
            // WQL requires.
            watcher = new ManagementEventWatcher(new WqlEventQuery("SELECT * FROM RegistryValueChangeEvent WHERE Hive = 'HKEY_LOCAL_MACHINE'" +
                    "AND KeyPath = 'SOFTWARE\\\\MonitoringClient' AND ValueName='ForceRun'"));
            try
            {
                // This is a background thread, so it never keeps the process alive after the
                // message loop ends.
                new Thread(() =>
                {
                    try
                    {
                        if (Settings.IsXP())
                        {
                            // When Settings.IsXP holds, the query runs in the root\default
                            // namespace instead of the watcher's default scope.
                            watcher.Scope.Path.NamespacePath = @"root\default";
                        }
                        watcher.EventArrived += (obj, args) =>
                        {
                            UpdateButtons();
                        };
                        watcher.Start();
                        // The loop only keeps this thread alive. Events call UpdateButtons, which
                        // forwards the call to the icon thread when it is raised on another
                        // thread.
                        while (true)
                        {
                            Thread.Sleep(1000);
                        }
                    }
                    catch
                    {
                        // Any failure while setting up or starting the watcher falls back to
                        // calling UpdateButtons every five seconds. If polling itself throws, the
                        // thread ends and the button no longer follows the setting.
                        Logger.Write("INFO",
                                     "Issue watching registry using ManagmentEventWatcher, using less efficient legacy 5 second polling. This is normal on Server 2012 and before.");
                        try
                        {
                            while (true)
                            {
                                Thread.Sleep(5000);
                                UpdateButtons();
                            }
                        }
                        catch (SystemException ex)
                        {
                            Logger.Write("ERROR", "Error with legacy registry runkey polling:" + ex + ": RunNow will not work");
                        }
                    }
                })
                    { IsBackground = true }.Start();
            }
            catch (SystemException ex)
            {
                Logger.Write("ERROR", "Problem with report thread" + ex);
            }
        }
        /// <summary>
        /// Called from the watcher or polling thread and from RunReport; it runs on the icon thread.
        /// "1" shows the running state; any other value restores the idle label.
        /// </summary>
        public static void UpdateButtons()
        {
            if (Thread.CurrentThread != iconThread) { iconContext.Send(s => UpdateButtons(), null); return; }
            // While a report runs, the button is grayed and shows loader.gif when that file loads.
            // If it doesn't load, the button keeps its previous image.
            if (Settings.Load("ForceRun", false, "") == "1")
            {
                RunButton.Text = "Running Report";
                RunButton.ForeColor = Color.Gray;
                try
                {
                    var img = CreateImage(Settings.WorkingDirectory + "\\loader.gif");
                    if (img != null)
                    {
                        RunButton.Image = img;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Write("ERROR", "Error setting loading image: " + ex.Message);
                }
            }
            else
            {
                RunButton.Text = RUN_REPORT_TEXT;
                RunButton.ForeColor = Color.Black;
                RunButton.Image = null;
            }
        }
        public static Image CreateImage(string imagePath)
        {
            Image actualImage = null;
            try
            {
                if (File.Exists(imagePath))
                {
                    // The whole file is read into memory first, so the file is not kept locked.
                    // The stream is left open because an image made by Image.FromStream needs its
                    // source stream for its whole lifetime. Returns null when the file is missing
                    // or unreadable.
                    var byteImage = File.ReadAllBytes(imagePath);
                    var memory = new MemoryStream(byteImage);
                    memory.Seek(0, SeekOrigin.Begin);
                    actualImage = Image.FromStream(memory);
                }
            }
            catch (Exception ex)
            {
                Logger.Write("ERROR", "Unable to get icon image: " + ex.Message);
            }

            return actualImage;
        }

        public static string ParsePhone(string fullText, ref bool success)
        {
            try
            {
                // Matches ten digits in 3-3-4 groups with optional parentheses, hyphens and
                // spaces, such as (555) 123-4567, 555-123-4567 or 5551234567. Only the first match
                // is returned.
                var regex = new Regex(@"\(?\d{3}\)?-? *\d{3}-? *-?\d{4}", RegexOptions.IgnoreCase | RegexOptions.Compiled);
                var match = regex.Match(fullText);
                if (match.Success)
                {
                    return match.Value;
                }
                // success is only ever cleared, never set, so the caller's initial value, the
                // item's Dialer flag, survives a match.
                success = false;
                return "No number found in text";
            }
            catch
            {
                success = false;
                return "Unable to parse phone number";
            }
        }
        public static bool ShareLink(string url)
        {
            // True for UNC paths that start with two backslashes, such as \\server\share. An empty
            // or one-character string gives false.
            return (url.Length >= 2 && url[0] == '\\' && url[1] == '\\');
        }
        public static string WatchmanEncoding(Uri uri)
        {
            var combiner = new StringBuilder();
            // The scheme and authority are kept as they are, and only the path and query are
            // encoded. If the authority part is empty, the left part up to the path is used as the
            // base instead. Values starting with mailto: get their path and query appended
            // unencoded.
            combiner.Append(uri.GetLeftPart(UriPartial.Authority).ToString());
            if (String.IsNullOrWhiteSpace(combiner.ToString()))
            {
                combiner.Append(uri.GetLeftPart(UriPartial.Path).ToString());
            }
            if (!String.IsNullOrWhiteSpace(uri.PathAndQuery))
            {
                if (combiner.ToString().StartsWith("mailto:"))
                {
                    combiner.Append(uri.PathAndQuery);
                }
                else
                {
                    // UrlEncode escapes with lowercase hex. The replacements undo the double
                    // escaping of existing %XX sequences and turn %2f back into slashes. Example:
                    // /a/b%20c becomes %2fa%2fb%2520c, then /a/b%20c again. Characters such as ?
                    // and = stay escaped as %3f and %3d.
                    combiner.Append(HttpUtility.UrlEncode(uri.PathAndQuery).Replace("%25", "%").Replace("%2f", "/"));
                }
            }
            return combiner.ToString();
        }
    }
}
