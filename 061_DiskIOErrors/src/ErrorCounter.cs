/*
 * Holds one drive together with the number of times disk I/O summaries have pointed to it.
 */
namespace DiskIOErrors
{
    using PluginHelper;
    public class ErrorCounter
    {
        public SMARTDrives Drive { get; set; }
        public int Count { get; set; }
        public ErrorCounter()
        {
            Drive = new("", "");
            Count = 0;
        }
        public ErrorCounter(SMARTDrives d)
        {
            Drive = d;
            Count = 1;
        }
    }

}
