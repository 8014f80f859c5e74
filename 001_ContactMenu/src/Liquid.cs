/*
 * Fills placeholder tokens in the contact menu items of a fetched status with values about this
 * client and machine. Process gathers fourteen values once, in a fixed order. It passes them to
 * Replace for the title, URL, alternate title and alternate URL of each item. Replace maps each
 * token and its aliases to one slot of that array through ReplaceIgnoreCase, an extension method
 * that matches without regard to case.
 */
using System;
using System.Text;
using Watchman;
using WatchmanAPIClient = Watchman.WatchmanAPIClient;

namespace Contact_Menu
{
    static class Liquid
    {
        public static WatchmanAPIClient.Status Process(WatchmanAPIClient.Status status)
        {
            // Replace reads these values by index, so slot order matters: 0 is the client ID, 1
            // the group, through to 13, the long username. Adding a value means appending it here
            // and using its new index in Replace.
            string[] clientData = {
                Settings.Load("ClientID", ""), Settings.Load("ClientGroup", ""), Settings.Load("AssetID", ""),
                Settings.Load("Subdomain", ""), PluginHelper.Attributes.GetComputerName(), PluginHelper.Attributes.GetActiveAddress(), 
                PluginHelper.Attributes.GetSystemAddress(), PluginHelper.Attributes.GetTimeZone(), PluginHelper.Attributes.GetOSVersionFull(), 
                PluginHelper.Attributes.GetOSVersionNumber(), PluginHelper.Attributes.GetSerialNumber(), PluginHelper.Attributes.GetLastBoot().ToString(),
                Environment.UserName, PluginHelper.Attributes.GetLongUsername()
            };
            try
            {
                // Items are changed in place. An exception stops the loop and is logged, so items
                // already processed keep their substitutions. The same status object is returned
                // either way.
                foreach (WatchmanAPIClient.Status.StatusObject.ContactMenuItem item in status.status.Branding_ContactMenu_Items)
                {
                    // Blank fields are left as they are rather than being run through every
                    // replacement.
                    if (!String.IsNullOrWhiteSpace(item.Title))
                    {
                        item.Title = Replace(item.Title, ref clientData);
                    }
                    if (!String.IsNullOrWhiteSpace(item.URL))
                    {
                        item.URL = Replace(item.URL, ref clientData);
                    }
                    if (!String.IsNullOrWhiteSpace(item.AlternateTitle))
                    {
                        item.AlternateTitle = Replace(item.AlternateTitle, ref clientData);
                    }
                    if (!String.IsNullOrWhiteSpace(item.AlternateURL))
                    {
                        item.AlternateURL = Replace(item.AlternateURL, ref clientData);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Write("ERROR", "Could not parse liquid markup: " + ex);
            }
            return status;
        }

        private static string Replace(string item, ref string[] clientData)
        {
            // Replacements run one after another, so text inserted by an earlier token is scanned
            // by the later ones. Several aliases share a slot; for example, {{WatchmanID}} and
            // {{Client_ID}} both give slot 0.
            item = item.ReplaceIgnoreCase("{{Client_ID}}", clientData[0]);
            item = item.ReplaceIgnoreCase("{{ClientID}}", clientData[0]);
            item = item.ReplaceIgnoreCase("{{Watchman_ID}}", clientData[0]);
            item = item.ReplaceIgnoreCase("{{WatchmanID}}", clientData[0]);
            item = item.ReplaceIgnoreCase("{{watchman-id}}", clientData[0]);
            item = item.ReplaceIgnoreCase("{{Group}}", clientData[1]);
            item = item.ReplaceIgnoreCase("{{ClientGroup}}", clientData[1]);
            item = item.ReplaceIgnoreCase("{{Asset_ID}}", clientData[2]);
            item = item.ReplaceIgnoreCase("{{AssetID}}", clientData[2]);
            item = item.ReplaceIgnoreCase("{{Subdomain}}", clientData[3]);
            item = item.ReplaceIgnoreCase("{{ComputerName}}", clientData[4]);
            item = item.ReplaceIgnoreCase("{{ActiveMAC}}", clientData[5]);
            item = item.ReplaceIgnoreCase("{{SystemMAC}}", clientData[6]);
            item = item.ReplaceIgnoreCase("{{ReportedTimezone}}", clientData[7]);
            item = item.ReplaceIgnoreCase("{{OSVersionName}}", clientData[8]);
            item = item.ReplaceIgnoreCase("{{OSVersionNumber}}", clientData[9]);
            item = item.ReplaceIgnoreCase("{{SerialNumber}}", clientData[10]);
            item = item.ReplaceIgnoreCase("{{LastBoot}}", clientData[11]);
            item = item.ReplaceIgnoreCase("{{ShortUsername}}", clientData[12]);
            item = item.ReplaceIgnoreCase("{{LongUsername}}", clientData[13]);
            return item;
        }
        
        public static string ReplaceIgnoreCase(this string str, string oldValue, string newValue)
        {
            StringBuilder sb = new StringBuilder();
            int previousIndex = 0;
            // The search runs over the original string, not the builder, so inserted text is never
            // matched again in this call. Example: "Go {{clientid}}!" with "{{ClientID}}" and "42"
            // matches at 3. That appends "Go " and "42", and the search resumes at 15. It finds
            // nothing more, and "!" completes "Go 42!".
            int index = str.IndexOf(oldValue, StringComparison.CurrentCultureIgnoreCase);
            while (index != -1)
            {
                sb.Append(str.Substring(previousIndex, index - previousIndex));
                sb.Append(newValue);
                index += oldValue.Length;
                previousIndex = index;
                index = str.IndexOf(oldValue, index, StringComparison.CurrentCultureIgnoreCase);
            }
            // This appends the tail after the last match, or the whole string when nothing
            // matched.
            sb.Append(str.Substring(previousIndex));
            return sb.ToString();
        }
    }
}
