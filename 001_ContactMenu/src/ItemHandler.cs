/*
 * Opens the targets of contact menu items and switches the tray icon's menu. CanOpen decides
 * whether a path or URL is usable. SafeOpen launches the target: URLs go to the browser that
 * LaunchBrowser finds in the registry through GetBrowserURI, and anything else goes to
 * Process.Start after MakeAbsolute expands a few environment tokens. RunReport and ShowMenuStrip
 * act on TrayIcon's shared static button and menus.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Policy;
using System.Windows.Forms;
using Microsoft.Win32;
using Watchman;

namespace Contact_Menu
{
    public static class ItemHandler
    {
        public static bool IsURL(string uri)
        {
            return (uri.Contains("://") || uri.Contains("www."));
        }
        public static bool CanOpen(string uri)
        {
            Uri result;
            return (!String.IsNullOrWhiteSpace(uri)
                    && ((IsURL(uri) && Uri.TryCreate(uri, UriKind.Absolute, out result)) || File.Exists(MakeAbsolute(uri))));
        }
        public static bool SafeOpen(string uri, string args = "")
        {
            bool success = true;
            try
            {
                // Expansion runs before the URL test and the launch, so a stored
                // "%PROGRAMFILES%\app.exe" starts from the real folder.
                uri = MakeAbsolute(uri);
                Logger.Write("INFO", "Launching " + uri + " " + args);
                if (IsURL(uri))
                {
                    // If the browser lookup or launch throws, the URL goes to the shell's default
                    // handler. A failure there reaches the outer catch, and the result is false.
                    try
                    {
                        LaunchBrowser(uri);
                    }
                    catch
                    {
                        Process.Start(uri);
                    }
                }
                else if (!String.IsNullOrWhiteSpace(args))
                {
                    Process.Start(uri, args);
                }
                else
                {
                    Process.Start(uri);
                }
            }
            catch (Exception ex)
            {
                Logger.Write("ERROR", "Couldn't open app:" + ex);
                success = false;
            }
            return success;
        }

        private static string MakeAbsolute(string uri)
        {
            // Only the four tokens below are expanded, and they match case-sensitively. Any other
            // %NAME% stays in the string as it is.
            if(uri.Contains("%"))
            {
                Logger.Write("DEBUG", "Making uri absolute. Current uri: " + uri);
                uri = uri.Replace("%WINDIR%", Environment.GetFolderPath(Environment.SpecialFolder.Windows));
                uri = uri.Replace("%SYSTEMROOT%", Environment.GetFolderPath(Environment.SpecialFolder.Windows));
                uri = uri.Replace("%PROGRAMFILES%", Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles));
                uri = uri.Replace("%PROGRAMFILES(X86)%", Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86));
            }
            return uri;
        }
        public static void LaunchBrowser(string url)
        {
            // This default is kept when the user has no UserChoice key for http. If the key exists
            // but its command can't be read, the empty result sends the URL to the shell instead.
            string browserPath = "iexplore.exe";
            using (RegistryKey userChoiceKey = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\http\UserChoice"))
            {
                if (userChoiceKey != null)
                {
                    browserPath = GetBrowserURI(Settings.ToSafeString(userChoiceKey.GetValue("Progid")));
                }
            }
            if (!String.IsNullOrWhiteSpace(browserPath))
            {
                Process.Start(new ProcessStartInfo(browserPath, url));
            }
            else
            {
                Process.Start(url);
            }
        }
        public static string GetBrowserURI(string progId)
        {
            string browserUriPath = "";
            string subKey = progId + @"\shell\open\command";
            using (RegistryKey shellKey = Registry.ClassesRoot.OpenSubKey(subKey))
            {
                if (shellKey != null)
                {
                    try
                    {
                        // The open command's default value is lowercased, stripped of quotes and
                        // cut just after the last ".exe". For example, "C:\B\b.exe" -- "%1"
                        // becomes c:\b\b.exe -- %1 and then c:\b\b.exe.
                        string browserPath = shellKey.GetValue(null).ToString().ToLower().Replace("\"", "");
                        if (!(browserPath.EndsWith(".exe")))
                        {
                            browserPath = browserPath.Substring(0, browserPath.LastIndexOf(".exe", StringComparison.Ordinal) + ".exe".Length);
                        }
                        browserUriPath = (new FileInfo(browserPath)).ToString();
                    }
                    catch (Exception ex)
                    {
                        Logger.Write("DEBUG","Unable to read browser from registry. " + ex.Message);
                    }
                }
            }
            return browserUriPath;
        }
        public static void RunReport(Object s)
        {
            // Setting ForceRun to "1" before refreshing the button makes UpdateButtons show the
            // running state at once, without waiting for the watcher thread.
            Settings.Update("ForceRun", "1");
            TrayIcon.UpdateButtons();
        }
        public static void ShowMenuStrip()
        {
            // This runs on mouse down, before MouseUp shows the strip. Holding Ctrl while clicking
            // picks the single-item run menu; any other click picks the regular one.
            TrayIcon.contactMenuIcon.ContextMenuStrip = (Control.ModifierKeys == Keys.Control)
                                                            ? TrayIcon.RunMenuStrip
                                                            : TrayIcon.RegularMenuStrip;
        }
    }
}
