using System;
using System.Collections.Generic;

namespace Watchman
{
    public class IntervalManager
    {
        public int PoolMargin { get; set; }
        public List<RunInterval> IntervalList { get; set; }

        //Pool margin is how close a plugin is to running before it is bundled up!  We don't want to wake the OS up too frequently.  So if a plugin is supposed to run at
        //15 seconds, the PM of 5 will run it at 10.  This is done to try and run as many plugins as possible during wake-up phase.
        public IntervalManager(int pM = 5)
        {
            PoolMargin = pM;
            IntervalList = new List<RunInterval>();
        }

        /// <summary>
        /// Every timer drops by the same amount, so timers may go negative until GetItemsToRun
        /// resets them.
        /// </summary>
        public void UpdateTimers(int timePassed)
        {
            foreach (RunInterval r in IntervalList)
            {
                r.TimeLeft -= timePassed;
            }
        }

        public bool TimeToRun()
        {
            bool run = false;
            // Stops at the first interval that is due, so the answer is true if any plugin has
            // TimeLeft at or below zero.
            for (int c = 0; c < IntervalList.Count && run == false; c++)
            {
                run = IntervalList[c].TimeLeft <= 0;
            }
            return run;
        }

        //Pulls all plugins that need to run and then resets their timers
        public List<Manifest> GetItemsToRun()
        {
            List<Manifest> list = new List<Manifest>();
            bool uninstrusive = false;

            // Only the first interval's timer is checked; when it is within PoolMargin during the
            // 3 a.m. hour, every plugin runs. Throws if IntervalList is empty.
            if ((DateTime.Now.Hour == 3) && (IntervalList[0].TimeLeft <= PoolMargin))
            {
                Logger.Write("INFO", "Attempting to run all plugins now due to the local time being 3am (uninstrusive time)");
                uninstrusive = true;
            }

            foreach (RunInterval r in IntervalList)
            {
                // With a margin of 5, a plugin with 4 seconds left runs now instead of waking the
                // machine again.
                if (uninstrusive || r.TimeLeft <= PoolMargin)
                {
                    list.Add(r.PluginInfo);
                    // Resets to the full interval, not interval plus leftover, so early runs shift
                    // the schedule earlier.
                    r.TimeLeft = r.PluginInfo.ReportInterval;
                }
            }
            return list;
        }
    }
}
