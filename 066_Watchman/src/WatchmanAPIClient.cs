using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using Newtonsoft.Json;

namespace Watchman.WatchmanAPIClient
{
    /// <summary>
    /// The monitoring server named by the ReportAddress setting (host[:port]), reached over http
    /// when UseHTTP is 1 and over https otherwise.
    /// </summary>
    public static class Server
    {
        public static string Address
        {
            get { return (Settings.Load("UseHTTP", "") == "1" ? "http://" : "https://") + Settings.Load("ReportAddress", ""); }
        }

        public static string Get(string path)
        {
            using (WebClient web = new WebClient())
                return web.DownloadString(Address + path);
        }

        public static void Download(string path, string file)
        {
            using (WebClient web = new WebClient())
                web.DownloadFile(Address + path, file);
        }

        /// <summary>
        /// Sends JSON to the server; false (logged) when it could not be delivered.
        /// </summary>
        public static bool Post(string path, string json)
        {
            try
            {
                using (WebClient web = new WebClient())
                {
                    web.Headers[HttpRequestHeader.ContentType] = "application/json";
                    web.UploadString(Address + path, json);
                }
                return true;
            }
            catch (Exception e)
            {
                Logger.Write("ERROR", "Could not send " + path + " to the server: " + e.Message);
                return false;
            }
        }
    }

    /// <summary>
    /// The status the server holds for this client (branding, contact menu, beacon). The service
    /// fetches it (online) and keeps it in offlineStatusFile, which the tray menu, the control
    /// panel, the beacon service and the beacon check read.
    /// </summary>
    public class Status
    {
        public static string offlineStatusFile = Path.Combine(Settings.WorkingDirectory, ".last_status");

        public StatusObject status = new StatusObject();
        public bool Failed;

        public bool BeaconEnabled { get { return status.beacon_reporting; } }
        public string BrandingUpdatedAt { get { return status.branding_updated_at; } }
        public string ContactMenuTitle { get { return status.Branding_ContactMenu_Title; } }
        public string SupportURL { get { return status.Branding_ContactMenu_URL; } }
        public string SupporGreeting { get { return status.SupporGreeting; } }

        public Status(bool online)
        {
            Update(online);
        }

        public void Update(bool online)
        {
            try
            {
                string json = online
                    ? Server.Get("/status.json?client_id=" + Uri.EscapeDataString(Settings.Load("ClientID", "")))
                    : File.ReadAllText(offlineStatusFile);
                status = JsonConvert.DeserializeObject<StatusObject>(json);
                if (online)
                {
                    File.WriteAllText(offlineStatusFile, JsonConvert.SerializeObject(status));
                    Settings.Update("LastStatus", TimeStamp.UnixTimeStampUTC().ToString());
                }
                Failed = false;
            }
            catch (Exception e)
            {
                Logger.Write("ERROR", "Could not load " + (online ? "status from the server" : "last status") + ": " + e.Message);
                Failed = true;
            }
        }

        public class StatusObject
        {
            public bool beacon_reporting;
            public string branding_updated_at;
            public bool Branding_ContactMenu_Enabled;
            public bool Branding_ContactMenu_Visibility;
            public string Branding_ContactMenu_Title;
            public string Branding_ContactMenu_URL;
            public string SupporGreeting;
            public List<ContactMenuItem> Branding_ContactMenu_Items = new List<ContactMenuItem>();

            public class ContactMenuItem
            {
                public string Title;
                public string URL;
                public string AlternateTitle;
                public string AlternateURL;
                public string ApplicationPath;
                public bool BigText;
                public string BigTextDisplay;
                public bool Dialer;
            }
        }
    }

    public class Beacon
    {
        /// <summary>
        /// Tells the server this computer is up; false when the server could not be reached.
        /// </summary>
        public bool Send()
        {
            return Server.Post("/beacons", JsonConvert.SerializeObject(new { client_id = Settings.Load("ClientID", ""), timestamp = TimeStamp.UnixTimeStampUTC() }));
        }
    }
}
