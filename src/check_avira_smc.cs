/*
 * Runs as a command-line monitoring check that reads an event table through OLE DB, from either a
 * file database or a SQL Server instance, and reports one status line plus an exit code from 0 to
 * 3. Main parses the arguments, arms a timer whose Elapsed handler ends the process as UNKNOWN,
 * opens the connection and then takes one of two paths. In the default path a value under the
 * current user's registry hive remembers the highest Event_ID already seen, so each run examines
 * only newer rows. The licence path instead reads the newest rows of event type 1007 and counts
 * the days left until a date parsed from their text. Every exit, including timeouts and errors,
 * goes through ExitToNagios, which stops the timer, prints the prefixed text and ends the process
 * with the code.
 */
using System;
using System.Threading;
using System.Data.OleDb;
using Microsoft.Win32;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;

namespace check_avira_smc
{
    internal static class check_avira_smc
    {
        private const string AUTHOR = "SydeLin GmbH";
        private const string EMAIL = "info@pelrilia.de";
        private const string PROGRAMNAME = "check_avira_smc";
        private const string VERSION = "1.6";

        private const int OK = 0;
        private const int WARNING = 1;
        private const int CRITICAL = 2;
        private const int UNKNOWN = 3;

        /// <summary>
        /// Worst status seen so far in this run; write it only through ReturnCode so it can never
        /// be lowered.
        /// </summary>
        private static int _returnCode = OK;
        /// <summary>
        /// Holds the file path for the Jet provider, or the catalog name when sql is set.
        /// </summary>
        private static string database = "ev_mgr";
        /// <summary>
        /// Null selects the Jet file provider; any value is used as the SQL Server data source.
        /// </summary>
        private static string sql = null;
        private static bool licence = false;
        private static bool debug = false;
        /// <summary>
        /// Seconds before the timer fires; converted to milliseconds when the timer is armed.
        /// </summary>
        private static int timeout = 15;

        private static System.Timers.Timer _timer;

        /// <summary>
        /// Assigning through the timer property, not the field, is what attaches pluginTimedout to
        /// Elapsed.
        /// </summary>
        static check_avira_smc()
        {
            timer = new System.Timers.Timer();
        }

        private static int ReturnCode
        {
            get
            {
                return _returnCode;
            }
            // Keeps the maximum of all assigned codes: assigning WARNING (1) and then CRITICAL (2)
            // leaves 2, and assigning CRITICAL and then WARNING also leaves 2.
            set
            {
                if (value > _returnCode)
                {
                    _returnCode = value;
                }
            }
        }

        private static System.Timers.Timer timer
        {
            get
            {
                return _timer;
            }

            // Moves the Elapsed subscription from the old timer to the new one, so a replaced
            // timer can no longer end the process.
            set
            {
                if (_timer != null)
                {
                    _timer.Elapsed -= pluginTimedout;
                }

                _timer = value;

                if (_timer != null)
                {
                    _timer.Elapsed += pluginTimedout;
                }
            }
        }

        [STAThread]
        public static void Main(string[] args)
        {
            long lastEventID = 0;
            OleDbDataReader RS_check;
            OleDbConnection conn;
            RegistryKey key;
            long eventType, eventID;
            string SW_return_text, alarmText, perfData, txt, regSearchString, issueTime;
            int events, count_warning, count_critical, eventLevel;
            string query;
            DateTime expiryDate;
            long daysLeft;

            try
            {
                // Culture-sensitive conversions below, including the expiry date parsed from
                // message text, follow German day.month.year order.
                Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");

                // Get parameters
                foreach (string str in args)
                {
                    // Arguments are matched by prefix and split at '='. A name given without '='
                    // throws an index error, which the outer catch reports as UNKNOWN.
                    if (str.ToLower().StartsWith("database")) database = str.Split('=')[1];
                    if (str.ToLower().StartsWith("sql")) sql = str.Split('=')[1];
                    if (str.ToLower().StartsWith("licence")) licence = true;
                    if (str.ToLower().StartsWith("debug")) debug = true;
                    // These three exit the process at once, so any arguments after them are never
                    // parsed.
                    if (str.ToLower().StartsWith("version")) PrintVersion();
                    if (str.ToLower().StartsWith("usage")) PrintUsage();
                    if (str.ToLower().StartsWith("help")) PrintHelp();
                    if (str.ToLower().StartsWith("timeout=")) timeout = Conversions.ToInteger(str.Split('=')[1]);
                }

                if (debug)
                {
                    Console.WriteLine("Database: " + database);
                    Console.WriteLine("Timeout: " + timeout.ToString());
                }

                // For example, timeout=60 gives 60000 ms. A value of zero or less makes the
                // Interval setter throw, which ends the run as UNKNOWN.
                timer.Interval = timeout * 1000;
                timer.Enabled = true;

                SW_return_text = "";
                alarmText = "";
                perfData = "";

                conn = new OleDbConnection();

                // When sql is set, a SQL Server OLE DB connection with Windows authentication is
                // used; otherwise database is opened as a file through Jet.
                if (sql != null)
                {
                    conn.ConnectionString = "Provider=SQLOLEDB;Data Source=" + sql + ";Initial Catalog=" + database + ";Trusted_Connection=Yes";
                }
                else
                {
                    conn.ConnectionString = "Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + database;
                }

                try
                {
                    conn.Open();
                }
                catch (Exception ex)
                {
                    if (debug)
                    {
                        Console.WriteLine(ex.Message);
                    }
                    // Ends the process, so the code after this catch runs only with an open
                    // connection.
                    ExitToNagios(UNKNOWN, "Failed to open database " + database);
                }

                OleDbCommand cmd = conn.CreateCommand();
                regSearchString = "Software\\check_avira_smc";

                if (licence == false)
                {
                    // First run: the current highest Event_ID is stored and the plugin exits OK,
                    // so events already in the database are never reported. Only events added
                    // after this point count on later runs. An empty table stores 0.
                    if (Registry.CurrentUser.OpenSubKey(regSearchString) == null)
                    {
                        cmd.CommandText = "SELECT max(Event_ID) FROM events";
                        RS_check = cmd.ExecuteReader();
                        RS_check.Read();
                        // A null maximum, meaning an empty table, is stored as 0.
                        lastEventID = RS_check.IsDBNull(0) ? 0 : RS_check.GetInt32(0);
                        RS_check.Close();
                        Registry.CurrentUser.CreateSubKey(regSearchString);
                        key = Registry.CurrentUser.OpenSubKey(regSearchString, true);
                        key.SetValue("LastEventID", lastEventID);
                        key.Close();
                        // The process exits here, so the key.Close below is reached only from the
                        // else branch.
                        ExitToNagios(OK, "Plugin initialising. Wait for next run.");
                    }
                    else
                    {
                        key = Registry.CurrentUser.OpenSubKey(regSearchString);
                        // The stored value is the Event_ID of the last row handled by the previous
                        // run.
                        lastEventID = Conversions.ToLong(key.GetValue("LastEventID"));
                    }
                    key.Close();
                }

                if (licence)
                {
                    // Several rows can share the newest Issue_Time. Each is handled, and the last
                    // one sets perfData and txt.
                    query = "SELECT Event_ID,Event_Type,Event_Level,Issue_Time2,Msg FROM events WHERE Event_Type = 1007 AND Issue_Time = (SELECT MAX(Issue_Time) FROM events WHERE EVENT_Type = 1007)";
                }
                else
                {
                    if (debug) Console.WriteLine("Last Event_ID: " + lastEventID.ToString());
                    // ORDER BY makes the last row read carry the highest Event_ID, which becomes
                    // the stored value.
                    query = "SELECT Event_ID,Event_Type,Event_Level,Issue_Time2,Msg FROM events WHERE Event_ID > " + lastEventID.ToString() + " ORDER BY Event_ID";
                }

                cmd.CommandText = query;
                RS_check = cmd.ExecuteReader();
                events = 0;
                count_critical = 0;
                count_warning = 0;
                eventType = 0;
                eventID = 0;
                eventLevel = 0;
                issueTime = null;
                txt = null;

                if (licence)
                {
                    while (RS_check.Read())
                    {
                        txt = RS_check["Msg"].ToString();
                        // The sixth space-separated word of the message is converted to a date. A
                        // short message or an unparsable word throws into the outer catch.
                        expiryDate = Conversions.ToDate(txt.Split(' ')[5]);
                        // DateDiff counts day boundaries crossed. With 45 days left the status
                        // becomes WARNING; with 10 it becomes CRITICAL; with 60 or more it stays
                        // OK.
                        daysLeft = DateAndTime.DateDiff(DateInterval.Day, DateAndTime.Now, expiryDate);
                        perfData = "daysLeft=" + daysLeft.ToString();

                        if (daysLeft < 30)
                        {
                            ReturnCode = CRITICAL;
                        }
                        else if (daysLeft < 60)
                        {
                            ReturnCode = WARNING;
                        }
                    }
                }
                else
                {
                    if (debug) Console.WriteLine("\r\n *** New Events in database ***");

                    while (RS_check.Read())
                    {
                        eventID = Conversions.ToLong(RS_check["Event_ID"]);
                        eventType = Conversions.ToLong(RS_check["Event_Type"]);
                        eventLevel = Conversions.ToInteger(RS_check["Event_Level"]);
                        issueTime = RS_check["Issue_Time2"].ToString();
                        txt = RS_check["Msg"].ToString();

                        if (debug) Console.WriteLine(eventID.ToString() + " - " + eventType.ToString() + " - " + eventLevel.ToString() + " - " + issueTime + " - " + txt);

                        // Only type 1019, or type 1012 at level 5, adds a line to the alarm text
                        // and raises the status. All other rows are only counted.
                        if (eventType == 1019)
                        {
                            alarmText = alarmText + issueTime + ": " + txt + "\r\n";
                            ReturnCode = CRITICAL;
                            count_critical = count_critical + 1;
                        }
                        else if (eventType == 1012 && eventLevel == 5)
                        {
                            alarmText = alarmText + issueTime + ": " + txt + "\r\n";
                            ReturnCode = CRITICAL;
                            count_critical = count_critical + 1;
                        }

                        events = events + 1;
                        // The stored ID is updated after every row, so if the process ends partway
                        // through, rows already read are not examined again on the next run.
                        key = Registry.CurrentUser.OpenSubKey(regSearchString, true);
                        key.SetValue("LastEventID", eventID);
                        key.Close();
                    }
                    if (debug) Console.WriteLine("\r\n *** END (" + events.ToString() + " new events in database) ***");
                }

                if (licence)
                {
                    // With no matching rows txt stays null, which concatenates as an empty string,
                    // so the run reports OK with empty text.
                    SW_return_text = txt;
                }
                else
                {
                    SW_return_text = events.ToString() + " new Events in database. " + count_critical.ToString() + " critical, " + count_warning.ToString() + " warning";
                    perfData = "events=" + events.ToString();
                }

                RS_check.Close();
                conn.Close();
                // The text before " | " is the readable summary plus one line per alarm; the part
                // after it carries the performance data.
                ExitToNagios(ReturnCode, SW_return_text + alarmText + " | " + perfData);
            }
            catch (Exception ex)
            {
                // Any exception escaping the steps above, such as a missing column or a failed
                // conversion, becomes an UNKNOWN result carrying the exception message.
                if (debug)
                {
                    Console.WriteLine("Exception" + ex.StackTrace);
                }
                ExitToNagios(UNKNOWN, "UNKNOWN: Internal Plugin Error. " + ex.Message);
            }
        }

        /// <summary>
        /// Disabling the timer first keeps the Elapsed handler from starting a second exit while
        /// this one is printing.
        /// </summary>
        public static void ExitToNagios(int returnCode, string message)
        {
            timer.Enabled = false;

            if (returnCode == OK)
            {
                Console.WriteLine("Avira_smc OK: " + message + "\r\n");
            }
            else if (returnCode == WARNING)
            {
                Console.WriteLine("Avira_smc WARNING: " + message + "\r\n");
            }
            else if (returnCode == CRITICAL)
            {
                Console.WriteLine("Avira_smc CRITICAL: " + message + "\r\n");
            }
            else if (returnCode == UNKNOWN)
            {
                // UNKNOWN messages get no prefix because the callers already put "UNKNOWN:" in the
                // text; a null message prints only a line break.
                Console.WriteLine(message + "\r\n");
            }

            // The status code becomes the process exit code: 0 OK, 1 WARNING, 2 CRITICAL, 3
            // UNKNOWN.
            Environment.Exit(returnCode);
        }

        /// <summary>
        /// Runs on a timer thread while Main may still be waiting on the database, and ends the
        /// whole process from there.
        /// </summary>
        public static void pluginTimedout(object sender, EventArgs e)
        {
            ExitToNagios(UNKNOWN, "UNKNOWN: Plugin terminated. Timeout achieve (" + timeout.ToString() + " sec)");
        }

        public static void PrintHelp()
        {
            Console.WriteLine();
            Console.WriteLine(PROGRAMNAME + " - " + VERSION);
            Console.WriteLine("Copyright (C) 2013 SydeLin GmbH");
            Console.WriteLine("Report Bugs to:info@pelrilia.de");
            Console.WriteLine();
            Console.WriteLine(PROGRAMNAME + " plugin for Nagios. Monitors event database of avira");
            Console.WriteLine();
            Console.WriteLine("Usage:");
            Console.WriteLine("     database - Full Path to avira access database or database name on SQL server (default: ev_mgr)");
            Console.WriteLine("     sql      - Plugin use MS SQL Express database (SERVER\\INSTANCE)");
            Console.WriteLine("     licence  - Print information about licence status");
            Console.WriteLine("     timeout  - Seconds before the plugin times out (default = 15)");
            Console.WriteLine("     version  - Plugin version");
            Console.WriteLine("     help     - Show this text");
            Console.WriteLine("     debug    - Print details. NOT for use with nagios");
            Console.WriteLine("                                                      ");
            Console.WriteLine("     Examples:                                        ");
            Console.WriteLine("     check_avira_smc sql=SERVER\\SQLEXPRESS database=avira_db licence ... checks in SQL-DB for Licence Informations");
            Console.WriteLine("     check_avira_smc database=avira_db timeout=60 ... checks for Alarms in Access Database with timeout of 60 secs");
            // Ends the process as UNKNOWN with no message of its own, after the help text.
            ExitToNagios(UNKNOWN, null);
        }

        public static void PrintUsage()
        {
            Console.WriteLine();
            Console.WriteLine(PROGRAMNAME + " database=<Fullpath>" + "\r\n");
            Console.WriteLine("Copyright (C) 2013 SydeLin GmbH");
            Console.WriteLine("Report Bugs to:info@pelrilia.de");
            // Exits as UNKNOWN, the same way as PrintHelp, after the short usage line.
            ExitToNagios(UNKNOWN, null);
        }

        public static void PrintVersion()
        {
            Console.WriteLine();
            Console.WriteLine(PROGRAMNAME + " - " + VERSION);
            Console.WriteLine("Copyright (C) 2013 SydeLin GmbH");
            Console.WriteLine("Report Bugs to:info@pelrilia.de");
            // Exits as UNKNOWN after the version line, so the check itself never runs.
            ExitToNagios(UNKNOWN, null);
        }
    }
}
