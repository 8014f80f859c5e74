/*
 * Data holders for plugin settings and state, serialised with Newtonsoft.Json, plus a
 * line-counting stream reader. Services and Processes mark their runtime-only fields with
 * JsonIgnore, so only the name and the monitor, critical and reported flags are stored. Drives
 * keeps a percentage threshold that can be set either as an int or as text.
 */
namespace PluginHelper
{
    using System;
    using System.IO;
    using System.Management;
    using System.ServiceProcess;
    using Newtonsoft.Json;

    public class CountingStreamReader : StreamReader
    {
        /// <summary>
        /// Number of ReadLine calls since construction or the last ResetStream, including the final
        /// call that returns null at end of stream. Other Read methods do not change it.
        /// </summary>
        public int Counter { get; set; }

        public CountingStreamReader(FileStream s) : base(s)
        {
            Counter = 0;
        }

        public override void Close()
        {
            base.Close();
        }

        public override string ReadLine()
        {
            ++Counter;
            return base.ReadLine();
        }

        public void ResetStream()
        {
            // Buffered data must be discarded before seeking; otherwise ReadLine would keep
            // returning characters read from the old position.
            DiscardBufferedData();
            BaseStream.Seek(0, SeekOrigin.Begin);
            Counter = 0;
        }

        public static int GetLength(FileStream fS)
        {
            int tempLength = 0;
            // Counts lines through a temporary reader on the caller's stream. The reader is not
            // disposed, because disposing a StreamReader closes the underlying stream.
            StreamReader tempReader = new StreamReader(fS);
            while (!tempReader.EndOfStream)
            {
                tempLength++;
                tempReader.ReadLine();
            }
            // Rewinds the stream so the caller can read from the start afterwards.
            fS.Position = 0;
            tempReader.DiscardBufferedData();
            return tempLength;
        }
    }

    public class SMARTDrives
    {
        public string Name { get; set; }
        public string Serial { get; set; }
        public bool Dirty { get; set; }
        public bool Ignored { get; set; }

        public SMARTDrives(string n = "", string s = "")
        {
            Name = n;
            Serial = s;
            Dirty = false;
            Ignored = false;
        }

        public bool IsEmpty()
        {
            // Only empty strings count; a null Name or Serial makes this return false.
            if (Name == "" && Serial == "")
            {
                return true;
            }
            return false;
        }
    }

    public class Services
    {
        public string Name { get; set; }
        public bool Monitor { get; set; }
        public bool Critical { get; set; }
        public bool Reported { get; set; }
        /// <summary>
        /// The runtime status fields below are excluded from serialisation.
        /// </summary>
        [JsonIgnore]
        public string DisplayName { get; set; }
        [JsonIgnore]
        public System.Nullable<ServiceControllerStatus> Status { get; set; }
        [JsonIgnore]
        public string Startup { get; set; }

        public Services(string n = "", bool m = true, bool c = false, bool r = false, string dn = "", System.Nullable<ServiceControllerStatus> ss = null, string sp = "")
        {
            Name = n;
            Monitor = m;
            Critical = c;
            Reported = r;
            DisplayName = dn;
            Status = ss;
            Startup = sp;
        }
    }

    public class Processes
    {
        public string Name { get; set; }
        public bool Monitor { get; set; }
        public bool Critical { get; set; }
        public bool Reported { get; set; }
        [JsonIgnore]
        public bool Responding { get; set; }
        [JsonIgnore]
        public string PriorityClass { get; set; }

        public Processes(string n = "", bool m = true, bool c = false, bool r = false, bool rg = true, string pc = "")
        {
            Name = n;
            Monitor = m;
            Critical = c;
            Reported = r;
            Responding = rg;
            PriorityClass = pc;
        }
    }

    public class Drives
    {
        public string Label { get; set; }
        public bool Monitored { get; set; }
        //Based on percent full
        private int _threshold;
        public int ThresholdInt
        {
            get
            {
                return _threshold;
            }
            set
            {
                _threshold = value;
            }
        }
        public string ThresholdString
        {
            get
            {
                return _threshold.ToSafeString() + "%";
            }
            set
            {
                int threshInt;
                // Accepts 85 or 85%; blank or non-numeric text falls back to 90.
                if (!string.IsNullOrWhiteSpace(value) && int.TryParse(value.TrimEnd('%'), out threshInt))
                {
                    _threshold = threshInt;
                }
                else
                {
                    _threshold = 90; //Default
                }
            }
        }
        public bool AlertIfMissing { get; set; }
        public string Description { get; set; }

        public Drives(string l = "", bool m = false, string t = "90%", bool a = false, string d = "")
        {
            Label = l;
            Monitored = m;
            // Goes through the string setter, so the default 90% stores 90, and unparseable text
            // also stores 90.
            ThresholdString = t;
            AlertIfMissing = a;
            Description = d;
        }

        /// <summary>
        /// Case-sensitive substring match on Label that returns the index of the last matching
        /// drive, or -1 if none match. For example, C: against labels C:\ and D:\ gives 0.
        /// </summary>
        public static int GetIndexForDrive(string driveName, System.Collections.Generic.List<Drives> listOfDrives)
        {
            int index = -1;
            for(int i = 0; i < listOfDrives.Count; i++)
            {
                if(listOfDrives[i].Label.Contains(driveName))
                {
                    index = i;
                }
            }
            return index;
        }
    }
}
