/*
 * Collects a plugin's result and writes it as one JSON object to the console before ending the
 * process. That result is an exit status, summary messages, typed metadata, attributes, settings
 * and expiration records. Callers build a Plugin, add metadata through AddMetadata or
 * Metadata.AddChildren, set status through the ExitCode setter and add text through the Summary
 * setter. Exit must come last, since it serializes the object and calls Environment.Exit. The
 * ExitCode setter ranks codes 1, 2 and 200 so that a later, milder code cannot overwrite them, and
 * ExitingError reports those same three. Metadata values are stored as strings whose form follows
 * the datatype set before the value.
 */
using System;
using System.Collections.Generic;
using System.Management;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PluginHelper
{
    public class Plugin
    {
        #region Innerclasses

        /// <summary>
        /// One named value in the output: its text form is serialized as "value" while the typed
        /// setter is hidden from JSON, and child entries nest under children.
        /// </summary>
        public class Metadata
        {
            public static string DATETIME_FORMAT = "yyyy-MM-ddTHH:mm:sszzz";

            [JsonIgnore]
            public object value
            {
                get { return _value; }
                // Normalises by the datatype current at assignment time, so datatype must be set
                // first, as AddChildren and AddMetadata do. The incoming value has ToString called
                // on it, and those two methods only assign after IsEmptyOrNull rejects blank
                // input.
                set
                {
                    // Booleans are kept lower-case, so true becomes "true".
                    if (datatype == "boolean")
                    {
                        _value = value.ToString().ToLower().Trim();
                    }
                    else if (datatype == "datetime")
                    {
                        if(value is DateTime)
                        {
                            _value = ((DateTime)value).ToString(DATETIME_FORMAT);
                        }
                        else
                        {
                            DateTime holder;
                            // Non-DateTime inputs are parsed from their text; text that does not
                            // parse is kept trimmed rather than rejected, with datatype still
                            // "datetime".
                            if (DateTime.TryParse(value.ToString(), out holder))
                            {
                                _value = holder.ToString(DATETIME_FORMAT);
                            }
                            else
                            {
                                _value = value.ToString().Trim();
                            }
                        }
                    }
                    else if (datatype == "string")//Let's see if we need to transform it
                    {
                        // With the default "string" type the runtime type picks the datatype: 5 as
                        // an int becomes datatype "integer" with "5", while a long or double
                        // matches none of these checks and falls to the text parse below.
                        if (value is int)
                        {
                            datatype = "integer";
                            _value = value.ToString();
                        }
                        else if (value is bool)
                        {
                            datatype = "boolean";
                            _value = value.ToString().ToLower();
                        }
                        else if (value is DateTime)
                        {
                            datatype = "datetime";
                            _value = ((DateTime)value).ToString(DATETIME_FORMAT);
                        }
                        else
                        {
                            DateTime holder;
                            // A string that DateTime.TryParse accepts is reformatted with
                            // DATETIME_FORMAT and retyped as "datetime", so date-like text never
                            // stays a plain string.
                            if (DateTime.TryParse(value.ToString(), out holder))
                            {
                                datatype = "datetime";
                                _value = holder.ToString(DATETIME_FORMAT);
                            }
                            else
                            {
                                _value = value.ToString().Trim();
                            }
                        }
                    }
                    else
                    {
                        // Any other explicit datatype, such as one passed to AddMetadata, keeps
                        // the value's trimmed text with no checking.
                        _value = value.ToString().Trim();
                    }
                }
            }

            [JsonProperty("value")]
            private string _value;
            public string datatype = "string";
            /// <summary>
            /// Exit marks top-level entries with a non-empty list here as datatype "array"; nested
            /// children are not retyped.
            /// </summary>
            public List<Metadata> children = new List<Metadata>();
            public string name;
            public bool visible;
            public string identifier;
            public bool include_in_warnings;

            public Metadata()
            {
                visible = true;
            }

            /// <summary>
            /// Builds a child the same way AddMetadata builds a top-level entry; blank values are
            /// dropped silently, and an empty type keeps the "string" inference.
            /// </summary>
            public void AddChildren(string name, object value, string type = "", bool sendWithWarning = false)
            {
                if (!PluginHelper.Plugin.IsEmptyOrNull(value))
                {
                    Metadata tmpMetadata = new Metadata();

                    if (!string.IsNullOrWhiteSpace(type))
                    {
                        tmpMetadata.datatype = type;
                    }

                    tmpMetadata.name = name;
                    tmpMetadata.value = value;
                    tmpMetadata.include_in_warnings = sendWithWarning;

                    this.children.Add(tmpMetadata);
                }
            }
        }
        /// <summary>Named statuses; Critical is the status that ExitCode keeps against all others.</summary>
        public enum ExitCodes { OK = 0, Critical = 1 }
        /// <summary>
        /// Plain record serialized as-is inside Expirations; its field names become the JSON keys.
        /// </summary>
        public class Expiration
        {
            public string vendor;
            public string product;
            public string license_key;
            public string expires_at;
            public bool renewable;
            public bool delete;
            public bool current;

            public Expiration() { }
        }
        #endregion Innerclasses

        /// <summary>
        /// Backing store for the status, emitted as exit_status; Exit writes it directly after
        /// error handling, bypassing the precedence in the ExitCode setter.
        /// </summary>
        [JsonProperty("exit_status")]
        public int _ExitCode;
        public List<Metadata> metadata;
        public Dictionary<string, string> Attributes;
        public List<Expiration> Expirations;
        //Summary and ExitCode are larger properties than the others.
        private List<string> _summary = new List<string>();
        public bool visible = true;

        /*---ExitCode----------------------------*/

        #region Summary and ExitCode

        [JsonIgnore]
        public string emptySummary = "";

        /// <summary>
        /// The setter keeps the most severe status. Once the code is 1 nothing changes it; from 2
        /// only 1 or 200 are accepted; from 200 only 1; any other current code is simply replaced.
        /// For example 2 then 20 stays 2, then 200 gives 200, then 1 gives 1. The getter is
        /// private, so outside code can set the status but not read it.
        /// </summary>
        public int ExitCode
        {
            private get
            {
                return _ExitCode;
            }
            set
            {
                int newValue = value;
                //If we're critical do not change the status
                if (_ExitCode == (int)ExitCodes.Critical)
                {
                    newValue = _ExitCode;
                }
                else if (_ExitCode == 2)
                {
                    if (!(newValue == (int)ExitCodes.Critical || newValue == 200))
                    {
                        newValue = _ExitCode;
                    }
                    else
                    {
                        newValue = value;
                    }
                }
                else if (_ExitCode == 200)
                {
                    newValue = (newValue == (int)ExitCodes.Critical ? newValue : _ExitCode);
                }

                _ExitCode = newValue;
            }
        }
        /*---Summary-------------------------------*/

        public void ClearSummary()
        {
            _summary.Clear();
        }

        /// <summary>
        /// The setter appends a non-blank message rather than replacing, so assigning twice keeps
        /// both. The getter puts CRLF after each message and skips any message that
        /// ContainsIgnoreCase finds in the text built so far. When no message was added, it returns
        /// emptySummary.
        /// </summary>
        public string Summary
        {
            get
            {
                System.Text.StringBuilder builder = new System.Text.StringBuilder();

                if (_summary.Count == 0)
                {
                    builder.Append(emptySummary);
                }
                else
                {
                    foreach (string msg in _summary)
                    {
                        if (!(builder.ToString()).ContainsIgnoreCase(msg))
                        {
                            builder.Append(msg);
                            builder.Append("\r\n");
                        }
                    }
                }

                return builder.ToString();
            }
            set
            {
                if (!string.IsNullOrWhiteSpace(value))
                {
                    _summary.Add(value);
                }
            }
        }
        #endregion ExitCode and Summary

        [JsonIgnore]
        public bool CheckErrors = true;
        #region Methods

        public Plugin()
        {
            metadata = new List<Metadata>();
            Attributes = new Dictionary<string, string>();
            Settings = new Dictionary<string, object>();
            Expirations = new List<Expiration>();
            // Adds no message, since the Summary setter ignores blank text.
            Summary = ""; //Set summary to nothing
            ExitCode = (int)ExitCodes.OK;
        }

        /// <summary>
        /// Skips blank values, sets datatype before value so the Metadata setter normalises by it,
        /// and appends to the top-level list.
        /// </summary>
        public void AddMetadata(string name, object value, string type = "", bool sendWithWarning = false)
        {
            if (!IsEmptyOrNull(value))
            {
                Metadata tmpMetadata = new Metadata();

                if (!string.IsNullOrWhiteSpace(type))
                {
                    tmpMetadata.datatype = type;
                }

                tmpMetadata.name = name;
                tmpMetadata.value = value;
                tmpMetadata.include_in_warnings = sendWithWarning;

                metadata.Add(tmpMetadata);
            }
        }

        public Dictionary<string, object> Settings;

        /// <summary>
        /// On failure, code 20 is ranked below 1, 2 and 200, so an earlier one of those is kept.
        /// Exit then ends the process; only if an override of Exit returns does the caller see
        /// result left null.
        /// </summary>
        public void TestWMI(out ManagementObjectCollection result, string query = "SELECT * FROM ", string nameSpace = "", ConnectionOptions connectionOptions = null)
        {
            WMI.Connection connection = new WMI.Connection(query, nameSpace, connectionOptions);
            result = null;
            if (connection.Run())
            {
                result = connection.ObjectResult;
            }
            else
            {
                ExitCode = 20;
                Summary = "WMI failure detected, plugin may fail to run properly until this is resolved.";
                Summary = "See https://msdn.microsoft.com/en-us/library/aa394603(v=vs.85).aspx for more information.";
                Logger.Write("INFO", "WMI test failure. Reason: " + connection.ErrorResults);
                Exit();
            }
        }

        /// <summary>
        /// Must be the last call: it finalises metadata types and the summary, prints the JSON and
        /// ends the process with the final code.
        /// </summary>
        public virtual void Exit()
        {
            //Metadata with children is sent as datatype "array"
            foreach (Metadata md in metadata)
            {
                if ((md.children != null) && (md.children.Count > 0))
                {
                    md.datatype = "array";
                }
            }

            // An OK run discards any gathered messages so only emptySummary is reported.
            if ((ExitCode == (int)ExitCodes.OK))
            {
                _summary.Clear();
                Summary = emptySummary;
            }

            if(CheckErrors)
            {
                // Handle receives the code and summary and returns a code and message, which are
                // applied only when the message differs from the current summary.
                var versusErrors = ErrorHandler.Handle(ExitCode, Summary);

                var newCode = versusErrors.Item1;
                var newMessage = versusErrors.Item2;

                if (Summary != newMessage)
                {
                    // Written to the field so the new code replaces even a protected 1, 2 or 200.
                    _ExitCode = newCode;

                    // Cleared first because the Summary setter appends instead of replacing.
                    ClearSummary();
                    Summary = newMessage;
                }
            }

            Summary = Summary.Trim();

            // Write the plugin's return information to the console
            Console.Write(JsonConvert.SerializeObject(this));

            // The private getter returns the stored field, which becomes the process exit code.
            Environment.Exit(ExitCode);
        }

        /*---Extension/Calculation Methods----------------------------*/
        #region Extension/Calculation Methods
        //Checks if a string is null or empty
        public static bool IsEmptyOrNull(object item)
        {
            // An exception inside the check is logged and reported as not empty, so the caller
            // keeps the value.
            bool returnVal = false;
            try
            {
                returnVal = string.IsNullOrWhiteSpace(item.ToSafeString());
            }
            catch (Exception ex)
            {
                Logger.Write("DEBUG", "Checking IsEmptyOrNull threw an error: " + ex.ToString());
            }
            return returnVal;
        }

        //Checks if x is divisible by n
        public static bool IsDivisble(int x, int n)
        {
            // An n of 0 throws DivideByZeroException.
            return (x % n) == 0;
        }

        public static string TruncateLongString(string str, int maxLength)
        {
            // Returns the whole string when maxLength exceeds its length, e.g. "abc" with 10 gives
            // "abc"; a negative maxLength throws.
            return str.Substring(0, Math.Min(str.Length, maxLength));
        }

        #endregion Extension/Calculation Methods

        /*---Exception Handling Methods----------------------------*/
        #region Exception Handling Methods

        //Exception Handling
        public bool ExitingError()
        {
            // Matches the three codes the ExitCode setter protects from being lowered.
            return (_ExitCode == (int)ExitCodes.Critical || _ExitCode == 2 || _ExitCode == 200);
        }

        /// <summary>
        /// Sets Critical, which the setter then locks, appends the full exception text to the
        /// summary and returns that same text.
        /// </summary>
        public string DefaultTraceback(Exception ex)
        {
            string message = "Unexpected error encountered. " + ex.ToString();
            ExitCode = (int)ExitCodes.Critical;
            Summary = message;

            return message;
        }

    }//public class
    #endregion Exception Handling Methods

    #endregion Methods

    
}//namespace PluginHelper
