using System;
using Watchman.WatchmanAPIClient;

namespace Watchman
{
    public static class Branding
    {
        /// <summary>
        /// Fetches the branded icon (icon.ico beside the programs) when the status names a branding
        /// time other than the one last applied (BrandingUpdatedAt in the registry).
        /// </summary>
        public static void RunBrandingUpdates(string updatedAt)
        {
            if (String.IsNullOrWhiteSpace(updatedAt) || updatedAt == Settings.Load("BrandingUpdatedAt", ""))
                return;
            try
            {
                Server.Download("/branding/icon.ico", Settings.WorkingDirectory + @"\icon.ico");
                Settings.Update("BrandingUpdatedAt", updatedAt);
                Logger.Write("INFO", "Branding updated");
            }
            catch (Exception e)
            {
                Logger.Write("ERROR", "Could not update branding: " + e.Message);
            }
        }
    }
}
