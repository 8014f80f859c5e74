using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Diagnostics.Eventing.Reader;
using PluginHelper;

namespace Users
{
    class Program
    {
        /// <summary>
        /// This summary is used when no check sets one.
        /// </summary>
        private static Plugin users = new Plugin() { emptySummary = "No user issues detected." };

        static void Main(string[] args)
        {
            bool isDebug = false;
            foreach (String argument in args)
            {
                if (argument.ContainsIgnoreCase("debug"))
                {
                    isDebug = true;
                    Logger.Write("INFO", "Starting in DEBUG");
                }
            }
            // The timer only runs in debug mode, and the elapsed times are only printed in debug.
            Stopwatch executionTimer = new Stopwatch();
            if (isDebug)
            {
                Console.WriteLine("Starting execution time counter");
                executionTimer.Start();
            }
            try
            {
                Logger.Write("DEBUG", "Gathering list of users");
                //Reduced down the number of queries against the Win32_UserProfile class as it can be resource intensive due to the size of that class.
                //Pulling each users' data based on their SID gets the list quicker
                if (isDebug)
                {
                    Console.WriteLine("Setting up ManagementObjectSearchers");
                }               
                //Microsoft OS query names
                string lastUserSQLServer = "SELECT username FROM Win32_ComputerSystem";
                string usersSQLServer = "SELECT SID, LastUseTime FROM Win32_UserProfile";
                string usersSQLWorkstation = "SELECT SID FROM Win32_UserAccount";

                //WMI Testing, attempting to resolve COM Error by validating each WMI Query before using it in the program
                if (isDebug)
                {
                    Console.WriteLine("Testing WMI");
                }
                Logger.Write("DEBUG", "Users plugin is testing WMI before gathering information");
                ManagementObjectCollection lastCollection;
                users.TestWMI(out lastCollection, lastUserSQLServer);                
                ManagementObjectCollection usersWMIObjectCollection;
                // Windows 2003 and earlier query Win32_UserAccount, which has no LastUseTime.
                // Those systems therefore take the unordered branch below.
                users.TestWMI(out usersWMIObjectCollection, OS.Is2003OrPrior() ? usersSQLWorkstation : usersSQLServer);
                if (isDebug)
                {
                    Console.WriteLine("Finished testing WMI at "+ executionTimer.ElapsedMilliseconds.ToString());
                }

                Logger.Write("DEBUG", "Attempting to get Last User");
                if (isDebug)
                {
                    Console.WriteLine("Starting last user detection at " + executionTimer.ElapsedMilliseconds.ToString());
                }
                string new_user_last_user = GetLastUser(ref lastCollection);
                if (!String.IsNullOrWhiteSpace(new_user_last_user))
                {
                    users.Attributes.Add("last_user", new_user_last_user);
                }
                else
                {
                    Logger.Write("WARN", "Did not find last log on user");
                }

                Logger.Write("DEBUG", "Gathering reportable list of users");
                IEnumerable<ManagementObject> filteredUsers;
                if (OS.Is2003OrPrior())
                {
                    if (isDebug)
                    {
                        Console.WriteLine("On 2003, using legacy");
                    }
                    Logger.Write("INFO", "System does not support sorting user based on LastUseTime");
                    filteredUsers = usersWMIObjectCollection.Cast<ManagementObject>();
                }
                else
                {
                    if (isDebug)
                    {
                        Console.WriteLine("Setting user list to order by last use date up object  at " + executionTimer.ElapsedMilliseconds.ToString());
                    }
                    // Newest first, so a later Take(5) keeps the five most recently used profiles.
                    filteredUsers = usersWMIObjectCollection.Cast<ManagementObject>().OrderByDescending(obj => obj["LastUseTime"]);
                    if (isDebug)
                    {
                        Console.WriteLine("Finished setting user list at  " + executionTimer.ElapsedMilliseconds.ToString());
                    }                    
                }
                //lets check settings to see if we want to process all users, or just the last 5 users on the system
                if (!Settings.Load("users", "ReportAllUsers", "0").ToSafeString().ToBool())
                {
                    filteredUsers = filteredUsers.Take(5);
                }
                if (isDebug)
                {
                    Console.WriteLine("Starting loop through users at " + executionTimer.ElapsedMilliseconds.ToString());
                }

                Logger.Write("DEBUG", "Reporting on found users");
                foreach (ManagementObject usersObject in filteredUsers)
                {
                    try
                    {
                        if (isDebug)
                        {
                            Console.WriteLine("Starting user "+ usersObject+" at "+ executionTimer.ElapsedMilliseconds.ToString());
                        }
                        //used debugging
                        if (isDebug)
                        {
                            Console.WriteLine(WindowsName.GetName(usersObject["SID"].ToSafeString()));
                        }                            
                        // The code expects "DOMAIN\name". A result without a backslash makes index
                        // 1 throw, and the per-user catch skips that account.
                        String[] domainNameParts = WindowsName.GetName(usersObject["SID"].ToSafeString()).Split('\\');
                        //Skip list validation. We should never report accounts that we don't care about (SYSTEM for example)
                        if (!domainNameParts[0].ContainsIgnoreCase("NT AUTHORITY"))
                        {
                            //We need more data about each account, so now we have to query Win32_UserAccount so we can grab domain and account enabled.
                            ManagementObjectSearcher usersSearcher = new ManagementObjectSearcher("SELECT Name, Domain, LocalAccount, Lockout, PasswordExpires, Disabled, SID FROM Win32_UserAccount WHERE Name = \""+ EscapeWql(domainNameParts[1]) + "\" and Domain = \""+ EscapeWql(domainNameParts[0])+ "\"");
                            ManagementObjectCollection usersObjectCollection = usersSearcher.Get();
                            // Several accounts can match the name and domain, and each one becomes
                            // its own metadata entry.
                            if (usersObjectCollection.Count > 0)
                            {
                                foreach (ManagementObject userObject in usersObjectCollection)
                                {
                                    Plugin.Metadata user = new Plugin.Metadata();
                                    user.name = userObject["Name"].ToSafeString();
                                    user.datatype = "array";
                                    bool disabled;
                                    // An unreadable Disabled value is treated as enabled.
                                    if (!bool.TryParse(userObject["Disabled"].ToSafeString(), out disabled))
                                    {
                                        disabled = false;
                                    }
                                    //Profile and Account objects have different field names, cover for it here
                                    if (string.IsNullOrWhiteSpace(user.name))
                                    {
                                        // This fallback keeps the entry from having an empty name.
                                        user.name = userObject["SID"].ToSafeString();
                                    }
                                    // Because of short-circuit evaluation, disabled accounts skip
                                    // CheckValidUserType entirely. They are always reported, but
                                    // get none of the profile fields and none of the expiry,
                                    // password or DES warnings.
                                    if (disabled || CheckValidUserType(ParseUserID(userObject["SID"].ToSafeString()), ref user))
                                    {
                                        //Finish adding user realted fields 
                                        user.AddChildren("account_disabled", disabled);
                                        user.AddChildren("domain", userObject["Domain"].ToSafeString());
                                        user.AddChildren("local_account", userObject["LocalAccount"].ToSafeString(),"boolean"); 
                                        var lockedOut = userObject["Lockout"].ToSafeString();
                                        // Lockout is only reported for enabled accounts that
                                        // return a value.
                                        if (!disabled && !string.IsNullOrWhiteSpace(lockedOut))
                                        {                                            
                                            if (lockedOut.ContainsIgnoreCase("true"))
                                            {
                                                //Set this as a warning level as we have a user account locked out
                                                users.ExitCode = 20;
                                                lockedOut = "Warning: User account is locked out";
                                                users.Summary = "A user account is locked out";
                                            }
                                            user.AddChildren("lockout_status", lockedOut);
                                        }                                        
                                        user.AddChildren("password_expiration_enabled", userObject["PasswordExpires"].ToSafeString(), "boolean");
                                        users.metadata.Add(user);
                                        if (isDebug)
                                        {
                                            Console.WriteLine("Finished user " + usersObject + " at " + executionTimer.ElapsedMilliseconds.ToString());
                                        }
                                    }
                                    else
                                    {
                                        //User was not added because it wasn't a local user, skipping
                                        Logger.Write(@"DEBUG", @"Skipping user " + user.name + " as it is a service account (non-local user)");
                                    }
                                }
                            }
                        }
                    }
                    //Writes the exception message but app continues if it fails to get user info
                    catch
                    {
                        Logger.Write(@"ERROR", @"Failed to get user info for " + usersObject);
                        if (isDebug)
                        {
                            Console.WriteLine("Failed to enum user " + usersObject);
                        }
                    }
                    if (isDebug)
                    {
                        Console.WriteLine("Finished looping users at "+ executionTimer.ElapsedMilliseconds.ToString());
                    }
                } //End of for each user loop     
            }
            catch (Exception exception)
            {
                Logger.Write(@"ERROR", users.DefaultTraceback(exception));
            }
            if (isDebug)
            {
                executionTimer.Stop();
            }
            // Exit is reached on both the success and the error path.
            users.Exit();
        }
        /// <summary>
        /// Parses the user ID from the SID string provided
        /// </summary>
        /// <param name="sid"></param>
        /// <returns></returns>
        public static string ParseUserID(string sid)
        {
            // A null or whitespace SID yields an empty ID, not null.
            var userID = "";
            if (!string.IsNullOrWhiteSpace(sid))
            {
                // LastIndexOf returns -1 when there is no dash, so +1 gives 0 and the whole string
                // is returned. For "S-1-5-21-1-2-3-1001" the result is "1001".
                var lastIndex = sid.LastIndexOf('-') + 1;
                userID = sid.Substring(lastIndex, sid.Length - lastIndex);
            }
            return userID;
        }

        public static string GetLastUser(ref ManagementObjectCollection wmiCollection)
        {
            string username = "";
            try
            {
                // If the query returns several rows, the value from the last row wins.
                foreach (ManagementObject lastlogonuser in wmiCollection)
                {

                    username = lastlogonuser["username"].ToSafeString();
                    // The computer name is only stripped when the value holds a backslash.
                    if (username.Contains("\\"))
                    {
                        username = username.RemoveComputerName();
                    }
                }               
            }
            catch (Exception e)
            {
                Logger.Write("ERROR", "Could not get the last user value " + e);
            }
            //If we were unable to get the last user by checking the last user through WMI, then we come to here
            if (String.IsNullOrWhiteSpace(username))
            {
                try
                {
                    //We haven't been provided with a last user yet so lets check the event logs to see if RDP was used
                    //We are going to search for event ID 4624 which is "Account logged on successfully" in the "Secury" event log (WindowsLogs are "Application","Security","Setup","System"
                    //This query will be looking for nay 4624 events from Secruity log since the last boot. 4624's are success logs.
                    List<EventRecord> results = WindowsLog.GetRecords("Security", Attributes.GetLastBoot(), "4624");
                    if (results.Count > 0)
                    {
                        //If there are results, lets look for the LAST result that contains a value or 10 (xml value wants a 10) 
                        //"10" is the value for a remote desktop login: https://msdn.microsoft.com/en-us/library/windows/desktop/ee441964.aspx
                        EventRecord lastLoggedOnRDPUser = results.Where(e => e.Properties.Any(v => v.Value.ToSafeString() == "10")).Last();
                        //From the "Security" event log, the following properties are available to XML query on:
                        //[EventData"/[Data='10']]
                        //"SubjectUserSid"     0
                        //"SubjectUserName"    1
                        //"SubjectDomainName"  2
                        //"SubjectLogonId"     3
                        //"TargetUserSid"      4
                        //"TargetUserName"     5
                        //"TargetDomainName"   6
                        //"TargetLogonId"      7
                        //"LogonType"          8       "10" indiciates it was a Remote Desktop. 
                        //"LogonProcessName"   9
                        //"AuthenticationPackageName" 10
                        //"WorkstationName"    11
                        //"LogonGuid"          12
                        //"TransmittedServices" 13
                        //"LmPackageName"      14
                        //"KeyLength"          15
                        //"ProcessId"          16
                        //"ProcessName"        17
                        //"IpAddress"          18
                        //"IpPort"             19
                        //"ImpersonationLevel" 20
                        //"RestrictedAdminMode" 21
                        //"TargetOutboundUserName" 22
                        //"TargetOutboundDomainName" 23
                        //"VirtualAccount"     24
                        //"TargetLinkedLogonId" 25
                        //"ElevatedToken"      26

                        username = lastLoggedOnRDPUser.Properties[5].Value.ToString() + " / " + lastLoggedOnRDPUser.Properties[6].Value.ToString();
                    }
                    else
                    {
                        Logger.Write("DEBUG","No last RDP user found. No logs for it exist");
                    }
                }
                catch (Exception e)
                {
                    Logger.Write("ERROR",  "Could not seach for last RDP user " + e.Message);
                }
            }
            return username;
        }

        /// <summary>
        /// Checks if the account type is valid to report. This way we don't report
        /// on non user accounts such as batch job accounts, SQL Server accounts, 
        /// apache accounts, etc.
        /// </summary>
        /// <param name="userID">User ID. Last part of the SID</param>
        /// <returns></returns>
        public static bool CheckValidUserType(string userID, ref Plugin.Metadata parentObject)
        {
            //by default we assume everything go so we check conditions for we should continue
            var isValidUserType = true;
            // The user ID is escaped because it sits inside a single-quoted WQL literal.
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("Select AccountExpires, BadPasswordCount, Caption, FullName, Flags, LastLogon, PasswordAge, PasswordExpires, Privileges, UserType from Win32_NetworkLoginProfile WHERE UserID = '" + EscapeWql(userID) + "'"))
            {
                ManagementObjectCollection collection = searcher.Get();
                // When no login profile matches, the method returns true, so the account is still
                // reported, just without profile fields.
                if (collection.Count > 0)
                {
                    foreach (ManagementObject user in collection)
                    {
                        try
                        {
                            //Skip all accounts if the user type is a trust account (so do not report on service accounts, etc)
                            var userType = user["UserType"].ToSafeString();
                            // An empty UserType or a trust account marks the account invalid. An
                            // exception thrown inside this block leaves the result as true.
                            if (!string.IsNullOrWhiteSpace(userType) && !userType.ContainsIgnoreCase("Trust Account"))
                            {
                                parentObject.AddChildren("account_type", userType);
                                //Some local accounts will show "Unknown" for the "FullName" field even if a full name is set. 
                                //the "Caption" does contain a FQDN of the user in these cases
                                userType = user["FullName"].ToSafeString();
                                if (!string.IsNullOrWhiteSpace(userType))
                                {
                                    Logger.Write("INFO", "Reading NetworkLoginProfile for user: " + userType);
                                }
                                else
                                {
                                    //Lets try the next property as it may be more valuable
                                    userType = user["Caption"].ToSafeString();
                                    if (!string.IsNullOrWhiteSpace(userType))
                                    {
                                        Logger.Write("INFO", "Reading NetworkLoginProfile for user: " + userType);
                                    }
                                    else
                                    {
                                        //Getting here means we didn't have a Full Name or a Caption, so lets just subsitute with the user ID that was given
                                        Logger.Write("INFO", "Not able to get Caption or full name. Using id: " + userID);
                                    }
                                }

                                uint privileges;
                                // Privileges 0, 1 and 2 map to Guest, User and Administrator. Any
                                // other parsed value maps to Unknown, and an unparseable value
                                // adds no field.
                                if (uint.TryParse(user["Privileges"].ToSafeString(), out privileges))
                                {
                                    if (privileges == 0)
                                    {
                                        userType = "Guest";
                                    }
                                    else if (privileges == 1)
                                    {
                                        userType = "User";
                                    }
                                    else if (privileges == 2)
                                    {
                                        userType = "Administrator";
                                    }
                                    else
                                    {
                                        Logger.Write("WARN", "Privilages returned an unexpected value. Found: " + privileges);
                                        userType = "Unknown";
                                    }
                                    parentObject.AddChildren("privilege_level", userType);
                                }
                                userType = user["AccountExpires"].ToSafeString();
                                if (!string.IsNullOrWhiteSpace(userType))
                                {
                                    DateTime accountExpires = ManagementDateTimeConverter.ToDateTime(userType);
                                    // The comparison is against local time. A date already in the
                                    // past counts as expired, not expiring.
                                    if (accountExpires  < DateTime.Now )
                                    {
                                        //Account is already expired, set status to fail
                                        users.Summary = parentObject.name + "'s account has expired!";
                                        users.ExitCode = 20;
                                    }
                                    // If the account expiration is within 7 days,
                                    // set the value as warning.
                                    else if (accountExpires.AddDays(-7) < DateTime.Now)
                                    {
                                        users.Summary = parentObject.name + "'s account is expiring within 7 days";
                                        users.ExitCode = 20;
                                    }
                                    parentObject.AddChildren("account_expiration_date", accountExpires.ToStandardString(), "", false);
                                }
                                uint badPasswordCount;
                                if (uint.TryParse(user["BadPasswordCount"].ToSafeString(), out badPasswordCount))
                                {
                                    // The warning needs more than 10 bad attempts, so exactly 10
                                    // does not raise it.
                                    if (badPasswordCount > 10)
                                    {
                                        users.Summary = badPasswordCount+" bad password attempts found for user "+parentObject.name;
                                        users.ExitCode = 20;
                                    }
                                    parentObject.AddChildren("bad_password_attempts", badPasswordCount, "", false);
                                }

                                uint flags;
                                if (uint.TryParse(user["Flags"].ToSafeString(),out flags))
                                {
                                    // Any nonzero result of the mask is treated as the DES-only
                                    // flag being set.
                                    if ((flags & 2097152u).ToBool())
                                    {
                                        Logger.Write("WARN", "Found account using DES only. Flag: "+userType);
                                        users.Summary = parentObject.name+" is using DES Key only";
                                        users.ExitCode = 20;
                                    }
                                }
                                
                                userType = user["PasswordAge"].ToSafeString();
                                if (!string.IsNullOrWhiteSpace(userType))
                                {
                                    DateTime passwordAge = ParsePasswordAge(userType);
                                    // MinValue is the parse-failure sentinel from
                                    // ParsePasswordAge, so nothing is reported in that case.
                                    if (passwordAge != DateTime.MinValue)
                                    {
                                        parentObject.AddChildren("last_password_change_date", passwordAge.ToStandardString(), "", false);
                                    }
                                }
                                userType = user["PasswordExpires"].ToSafeString();
                                if (!string.IsNullOrWhiteSpace(userType))
                                {
                                    var passwordExpires = ManagementDateTimeConverter.ToDateTime(userType);
                                    if (passwordExpires < DateTime.Now)
                                    {
                                        //Password is already expired, set status to fail
                                        users.Summary = parentObject.name + "'s password has expired!";
                                        users.ExitCode = 20;
                                    }
                                    // If the password expiration is within 7 days,
                                    // set the value as warning.
                                    else if (passwordExpires.AddDays(-7) < DateTime.Now)
                                    {
                                        users.Summary = parentObject.name + "'s password is expiring within 7 days";
                                        users.ExitCode = 20;
                                    }
                                    parentObject.AddChildren("password_expiration_date", passwordExpires.ToStandardString(), "", false);
                                }                           
                            }
                            else
                            {
                                isValidUserType = false;
                                Logger.Write("DEBUG", "Skipping account as it's user type is " + userType);
                            }                            
                        }
                        catch (Exception e)
                        {
                            Logger.Write("ERROR", "Error while getting information from NetworkLoginProfile. " + e.Message);
                            //If there is an error on a particular object, eh. Log it and move on.
                        }
                    }
                }
            }
            return isValidUserType;
        }

        /// <summary>
        /// Parses password age string into usable DateTime String
        /// </summary>
        /// <param name="originalString"></param>
        /// <returns></returns>
        public static DateTime ParsePasswordAge(string originalString)
        {
            DateTime lastChangedPassword = DateTime.MinValue;
            // A string shorter than 14 characters makes Substring throw, and so does a non-numeric
            // field. Either way the catch logs it and MinValue is returned, and the caller treats
            // MinValue as "no date".
            try{
                //The password age is an interval in the format ddddddddHHMMSS.
                //Days = dddddddd (remove the leading 0's)
                //Hours = HH (remove the leading 0's)
                //Minutes = MM (remove the leading 0's)
                //Seconds = SS (remove the leading 0's)

                string daysString = originalString.Substring(0, 8).TrimStart(new Char[] { '0' });
                // The password age is parsed as fixed-width fields (8 digits of days, then 2 each
                // of hours, minutes and seconds). For example, "00000012030405" means 12 days, 3
                // hours, 4 minutes and 5 seconds. An all-zero field trims to an empty string, so
                // it falls back to "0" before int.Parse.
                int Days = int.Parse(daysString.Length > 0 ? daysString : "0");
                string hoursString = originalString.Substring(8, 2).TrimStart(new Char[] { '0' });
                int Hours = int.Parse(hoursString.Length > 0 ? hoursString : "0");
                string minutesString = originalString.Substring(10, 2).TrimStart(new Char[] { '0' });
                int Minutes = int.Parse(minutesString.Length > 0 ? minutesString : "0");
                string secondsString = originalString.Substring(12, 2).TrimStart(new Char[] { '0' });
                int Seconds = int.Parse(secondsString.Length > 0 ? secondsString : "0");
                //Lets find out the time equalvalent of right now, and subtract the password age timeframe from it
                DateTime calculateTimeNow = DateTime.Now;
                // The change date is worked out backwards from the current local time. For the
                // example above, the result is now minus 12d 3h 4m 5s.
                calculateTimeNow = calculateTimeNow.AddDays(-Days);
                calculateTimeNow = calculateTimeNow.AddHours(-Hours);
                calculateTimeNow = calculateTimeNow.AddMinutes(-Minutes);
                lastChangedPassword = calculateTimeNow.AddSeconds(-Seconds);
            }
            catch (Exception e)
            {
                Logger.Write("ERROR", "Error while parsing password age string: " + e.Message);
            }
            return lastChangedPassword;
        }

        /// <summary>
        /// Escapes a value so it can be placed inside a quoted WQL string
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private static string EscapeWql(string value)
        {
            // Null becomes an empty string, and an empty string is returned unchanged.
            if (string.IsNullOrEmpty(value))
            {
                return value ?? "";
            }
            // Backslashes are doubled first so that the escapes added for quotes are not doubled
            // again.
            return value.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("'", "\\'");
        }
    }
}
