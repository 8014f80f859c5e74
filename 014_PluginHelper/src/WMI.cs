/*
 * Runs a WMI query and hands back either the result collection or an error message, without
 * throwing. Query connects a ManagementScope in its constructor and then, if asked and the
 * connection worked, searches and walks the results. It records each stage's outcome in public
 * flags and error strings. Connection builds or receives a Query and turns those flags into one
 * bool: on success it copies Results into ObjectResult, otherwise it copies the relevant message
 * into ErrorResults.
 */
using System;
using System.Management;

namespace PluginHelper
{
    public class WMI
    {
        public class Connection
        {
            public string QueryItem { get; set; }
            public string Namespace { get; set; }
            public ConnectionOptions ConnectionOpt { get; set; }

            public ManagementObjectCollection ObjectResult { get; set; }
            public string ErrorResults { get; set; }

            /// <summary>
            /// An empty nameSpace makes Query fall back to its default local path, and a null
            /// connectionOptions lets Query build its own.
            /// </summary>
            public Connection(string query = "", string nameSpace = "", ConnectionOptions connectionOptions = null)
            {
                QueryItem = query;
                Namespace = nameSpace;
                ConnectionOpt = connectionOptions;
                ObjectResult = null;
                ErrorResults = "";
            }

            public bool Run()
            {
                // Passing true makes the Query constructor connect and execute at once, so by the
                // next line its flags already describe the outcome.
                var query = new Query(QueryItem, true, Namespace, ConnectionOpt);
                return Run(query);
            }

            /// <summary>
            /// A failed connection leaves Success false as well, so the connection is checked
            /// first and ConnectionError is reported; query.Error is used when the connection
            /// worked but the query failed.
            /// </summary>
            public bool Run(Query query)
            {
                var success = false;
                if (!query.ConnectionSuccess)
                {
                    ErrorResults = query.ConnectionError;
                }
                else if (!query.Success)
                {
                    ErrorResults = query.Error;
                }
                else
                {
                    success = true;
                    // Only this branch writes ObjectResult, and no branch clears ErrorResults.
                    // After a failure the earlier results stay in place, and after a success an
                    // earlier message can remain.
                    ObjectResult = query.Results;
                }

                return success;
            }
        }

        public class Query //repurposed from http://msdn.microsoft.com/en-us/library/aa393866(v=VS.85).aspx
        {
            public static string IpAddress = "127.0.0.1";
            public static string DefaultNameSpace = "CIMV2";

            public ManagementObjectCollection Results;
            public string Error = string.Empty;

            public bool Success;

            public string ConnectionError = string.Empty;

            public bool ConnectionSuccess;

            private ManagementScope _managementScope;

            private ConnectionOptions _connectionOptions;

            private readonly ObjectQuery _query;

            /// <summary>
            /// Connect runs first and sets ConnectionSuccess. The query runs only when run is true
            /// and that connection worked, so otherwise Success keeps its default of false.
            /// </summary>
            public Query(string query, bool run = true, string nameSpace = "", ConnectionOptions connectionOptions = null)
            {
                _connectionOptions = connectionOptions;
                Connect(nameSpace);

                _query = new ObjectQuery(query);
                
                if (run && ConnectionSuccess)
                {
                    Run();
                }
            }

            public void Run(bool iterate = true)
            {
                try
                {
                    // Set before the search so that a later catch, here or in Iterate, is what
                    // turns it false.
                    Success = true;
                    var searcher = new ManagementObjectSearcher(_managementScope, _query);
                    Results = searcher.Get();

                    if (iterate)
                    {
                        Iterate();
                    }
                }
                catch (SystemException sE)
                {
                    Success = false;
                    Error = "Error in Run - " + sE.Message;
                }
            }

            public void Iterate()
            {
                try
                {
                    // Reading Count and enumerating pull the objects from WMI, so errors raised
                    // during delivery are caught below and reported through Success and Error.
                    if (Results.Count > 0)
                    {
                        foreach (var wmiObject in Results)
                        {
                            var queryObj = (ManagementObject)wmiObject;
                        }
                    }
                }
                catch (SystemException sE)
                {
                    Success = false;
                    Error = "Error in iteration - " + sE.Message;
                }
            }

            private void Connect(string nameSpace)
            {
                try
                {
                    // Only filled in when the caller passed none, so caller-supplied options are
                    // used as given.
                    if (_connectionOptions == null)
                    {
                        _connectionOptions = new ConnectionOptions
                        {
                            EnablePrivileges = true,
                            Impersonation = ImpersonationLevel.Impersonate
                        };
                    }

                    // A non-blank nameSpace is taken as the full scope path, not appended under
                    // root; a blank one falls back to the IpAddress and DefaultNameSpace path.
                    _managementScope = new ManagementScope(!string.IsNullOrWhiteSpace(nameSpace) ? nameSpace : string.Format("\\\\{0}\\root\\{1}", IpAddress, DefaultNameSpace), _connectionOptions);
                    _managementScope.Connect();

                    ConnectionSuccess = true;
                }
                catch (SystemException sE)
                {
                    ConnectionSuccess = false;
                    ConnectionError = "Connection Error - " + sE.Message;
                }
            }
        }
    }
}
