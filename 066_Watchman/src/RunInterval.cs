/*
 * Tracks how long remains before a plugin's next run, starting from its manifest's ReportInterval.
 * CuratedInterval first fills a blank version and a non-positive interval with caller defaults,
 * logs the interval it settled on, and then builds the tracker.
 */
using System;

namespace Watchman
{
    public class RunInterval
    {
        public int TimeLeft { get; set; }
        public Manifest PluginInfo { get; set; }

        public RunInterval(Manifest m = null)
        {
            PluginInfo = m;
            // With no manifest, PluginInfo is null and TimeLeft stays 0.
            if (m != null)
            {
                TimeLeft = m.ReportInterval;
            }
        }

        public static RunInterval CuratedInterval(Manifest m, string version, int defaultInterval)
        {
            //Ensure a version is set
            try
            {
                if (String.IsNullOrWhiteSpace(m.version))
                {
                    m.version = version;
                }
            }
            catch
            {
                m.version = version;
            }

            try
            {
                // For example, a ReportInterval of 0 or -30 becomes defaultInterval, while 60 is
                // kept.
                if (String.IsNullOrWhiteSpace(Settings.ToSafeString(m.ReportInterval)) || !(m.ReportInterval > 0))
                {
                    m.ReportInterval = defaultInterval;
                }
            }
            catch 
            { 
                m.ReportInterval = defaultInterval; 
            }

            Logger.Write("DEBUG", "Found " + m.name + " running at an interval of " + m.ReportInterval);

            return new RunInterval(m);
        }
    }
}
