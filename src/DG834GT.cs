/*
 * Drives a DG834GT router by sending shell commands through a RouterHttp and turning their text
 * output into typed values with regular expressions. The constructor calls Update, which stores a
 * new RouterData snapshot behind a lock. That snapshot sends no command when it is created. Each
 * of its properties runs the matching private Get method on first read and caches the result, so
 * one snapshot answers with the same values until Update replaces it. The public Misc methods send
 * their commands directly each time and return parsed or raw results.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace cymeDex.Router
{
    /// <summary>
    /// Each public call here turns into at least one round trip through SendCommand, and most
    /// parsers assume the exact line layout of the router's command output.
    /// </summary>
    public class DG834GT
    {
        /// <summary>
        /// Set once in the constructor and shared by every command this class sends.
        /// </summary>
        private RouterHttp _routerHttp;

        /// <summary>
        /// The lock only makes the swap and read of the snapshot reference atomic; the lazy loads
        /// inside RouterData run outside it.
        /// </summary>
        public RouterData RouterInfo
        {
            get { lock (_updateLocker) { return this._routerInfo; } }
            private set { lock (_updateLocker) { this._routerInfo = value; } }
        }
        private RouterData _routerInfo;
        /// <summary>
        /// Guards only the _routerInfo reference, not the data a snapshot loads.
        /// </summary>
        private object _updateLocker = new object();

        #region Helper methods for extracting DG834G data.

        /// <summary>
        /// Parses a table that contains a number and a double pair for each row.
        /// </summary>
        /// <param name="tableText">
        /// The text of that you want to parse.
        /// </param>
        /// <returns>
        /// A Dictionary of all of the found rows.
        /// </returns>
        private Dictionary<int, double> ParseAdslTableDouble(string tableText)
        {
            Dictionary<int, double> result = new Dictionary<int, double>();

            // A row must start on a new line with exactly three spaces, then the index, then a
            // number that has a decimal point; "\n   12\t35.5 extra" adds key 12 with value 35.5,
            // while a value written as "35" without a point matches nothing.
            for (Match m = Regex.Match(tableText, "\n   ([0-9]+)[\t ]*(-?[0-9]+\\.[0-9]+).*"); m.Success; m = m.NextMatch())
            {
                // Dictionary.Add throws ArgumentException if the same index appears twice, and the
                // invariant culture makes the dot the decimal separator whatever the machine's
                // locale.
                result.Add(int.Parse(m.Groups[1].Value), double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture));
            }

            return result;
        }

        /// <summary>
        /// Parses a table that contains two numbers for each row.
        /// </summary>
        /// <param name="tableText">
        /// The text you want to parse.
        /// </param>
        /// <returns>
        /// A Dictionary of all the rows.
        /// </returns>
        private Dictionary<int, int> ParseAdslTableInt(string tableText)
        {
            Dictionary<int, int> result = new Dictionary<int, int>();

            // Same row layout as the double table, but both columns are whole numbers; "\n   40
            // 7" yields key 40 with value 7.
            for (Match m = Regex.Match(tableText, "\n   ([0-9]+)[\t ]*?([0-9]+).*"); m.Success; m = m.NextMatch())
            {
                result.Add(int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value));
            }

            return result;
        }

        /// <summary>
        /// The four table getters differ only in the adslctl flag they send and the parser that
        /// fits that table's value type.
        /// </summary>
        private Dictionary<int, int> GetBitLoading() { return ParseAdslTableInt(_routerHttp.SendCommand("adslctl info --Bits")); }
        private Dictionary<int, double> GetSnrTable() { return ParseAdslTableDouble(_routerHttp.SendCommand("adslctl info --SNR")); }
        private Dictionary<int, double> GetQlnTable() { return ParseAdslTableDouble(_routerHttp.SendCommand("adslctl info --QLN")); }
        private Dictionary<int, double> GetHlogTable() { return ParseAdslTableDouble(_routerHttp.SendCommand("adslctl info --Hlog")); }

        /// <summary>
        /// Converts a string into a ProcessRunState defined in this class.
        /// </summary>
        /// <param name="runStateString">
        /// The string you want to convert.
        /// </param>
        /// <returns>
        /// A ProcessRunState.
        /// </returns>
        private ProcessRunState StringToRunState(string runStateString)
        {
            // Only the four single-letter states map directly, so an empty string or an unknown
            // letter such as "Z" comes back as UninterruptibleSleep.
            switch (runStateString)
            {
                case "S": return ProcessRunState.InterruptibleSleep;
                case "R": return ProcessRunState.Running;
                case "D": return ProcessRunState.UninterruptibleSleep;
                case "T": return ProcessRunState.Stopped;
                default: return ProcessRunState.UninterruptibleSleep;
            }
        }

        /// <summary>
        /// Converts a priority string into a ProcessPriority defined in this class.
        /// </summary>
        /// <param name="priorityString">
        /// The string you want to convert.
        /// </param>
        /// <returns>
        /// A ProcessPriority.
        /// </returns>
        private ProcessPriority StringToPriority(string priorityString)
        {
            // The text is the third status column of a ps line, so a space means no priority flag;
            // an empty or unknown value comes back as HighPriority.
            switch (priorityString)
            {
                case "<": return ProcessPriority.HighPriority;
                case "N": return ProcessPriority.LowPriority;
                case " ": return ProcessPriority.Normal;
                default: return ProcessPriority.HighPriority;
            }
        }

        /// <summary>
        /// Gets the process list.
        /// </summary>
        /// <returns>
        /// A list of all the processes on the DG834G.
        /// </returns>
        private List<RouterProcess> GetProcessList()
        {
            // The -w flag asks ps for wide output so the command column can be matched to the end
            // of each line.
            string processText = _routerHttp.SendCommand("ps -w");

            List<RouterProcess> processList = new List<RouterProcess>();

            // Groups are PID, user, size, three one-character status columns and the command; "
            // 123 admin 1500 S   /bin/sh\n" gives Pid 123, user admin, size 1500, state S, paging
            // false, priority Normal and command /bin/sh.
            for (Match m = Regex.Match(processText, " *([0-9]+) *([A-z]+) *([0-9]*) (.)(.)(.) (.*)\n"); m.Success; m = m.NextMatch())
            {
                int vmSize;

                // The size column may be empty, in which case TryParse fails and vmSize stays 0
                // rather than throwing.
                int.TryParse(m.Groups[3].Value, out vmSize);

                processList.Add(new RouterProcess()
                {
                    Pid = int.Parse(m.Groups[1].Value),
                    UserId = m.Groups[2].Value,
                    VmSize = vmSize,
                    RunState = StringToRunState(m.Groups[4].Value),
                    isPaging = (m.Groups[5].Value == "W"),
                    Priority = StringToPriority(m.Groups[6].Value),
                    CommandLine = m.Groups[7].Value
                });
            }

            return processList;
        }

        /// <summary>
        /// Gets the details of the current connection (updated every time you call this method).
        /// </summary>
        /// <returns>
        /// A ConnectionDetails object.
        /// </returns>
        private ConnectionDetails GetConnectionDetails()
        {
            ConnectionDetails result = new ConnectionDetails();

            // Every field below is read from this single stats dump, so all values in one
            // ConnectionDetails come from the same moment.
            string connStats = _routerHttp.SendCommand("adslctl info --stats");

            // Enum.Parse sits outside the try below and throws ArgumentException when the text
            // after Power State is not one of the names L0 to L3.
            result.PowerState = (PowerState)Enum.Parse(typeof(PowerState), Regex.Match(connStats, "Power State:[\t ]*(.*?)\n").Groups[1].Value);

            // The lazy capture stops before any Retrain text, so a line such as "Status: Showtime
            // Retrain ..." still yields a status that can be tested below.
            result.Status = Regex.Match(connStats, "Status:[\t ]*(.*?)(Retrain.*?)?\n").Groups[1].Value;

            // Line figures are read only while the line is up; otherwise Mode, Channel, both
            // SyncDetails and Errors keep their default values.
            if (result.Status == "Showtime")
            {
                try // In case the connection is down at the moment - rarely happens but it does sometimes.
                {

                    // A pattern that does not match leaves its groups empty, and parsing "" throws
                    // FormatException; the catch below stops there, so fields set before the
                    // failure keep their values and the rest stay at their defaults.
                    result.Mode = Regex.Match(connStats, "Mode:\t*(.*)\n").Groups[1].Value;
                    result.Channel = Regex.Match(connStats, "Channel:\t*([A-Za-z]*)\n").Groups[1].Value;

                    // Each of these paired lines holds the downstream value first and the upstream
                    // value second, separated by two tabs.
                    Match m = Regex.Match(connStats, "SNR \\(dB\\):\t(-?[0-9]*\\.[0-9]*)\t\t(-?[0-9]*\\.[0-9]*)\n");

                    result.DownstreamSync.SnrMargin = decimal.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
                    result.UpstreamSync.SnrMargin = decimal.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);

                    m = Regex.Match(connStats, "Attn\\(dB\\):\t(-?[0-9]*\\.[0-9]*)\t\t(-?[0-9]*\\.[0-9]*)\n");

                    result.DownstreamSync.Attenuation = decimal.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
                    result.UpstreamSync.Attenuation = decimal.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);

                    m = Regex.Match(connStats, "Pwr\\(dBm\\):\t(-?[0-9]*\\.[0-9]*)\t\t(-?[0-9]*\\.[0-9]*)\n");

                    result.DownstreamSync.Power = decimal.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
                    result.UpstreamSync.Power = decimal.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);

                    m = Regex.Match(connStats, "Max\\(Kbps\\):\t([0-9]*)\t\t([0-9]*)\n");

                    result.DownstreamSync.MaxAttainableRate = int.Parse(m.Groups[1].Value);
                    result.UpstreamSync.MaxAttainableRate = int.Parse(m.Groups[2].Value);

                    m = Regex.Match(connStats, "Rate \\(Kbps\\):\t([0-9]*)\t\t([0-9]*)\n");

                    result.DownstreamSync.SyncRate = int.Parse(m.Groups[1].Value);
                    result.UpstreamSync.SyncRate = int.Parse(m.Groups[2].Value);

                    // The same four-counter block appears several times in the stats, so the match
                    // is advanced with NextMatch to walk the blocks in order.
                    m = Regex.Match(connStats, "CRC = ([0-9]*)\nLOS = ([0-9]*)\nLOF = ([0-9]*)\nES  = ([0-9]*)\n");

                    result.Errors.Total.Crc = int.Parse(m.Groups[1].Value);
                    result.Errors.Total.Los = int.Parse(m.Groups[2].Value);
                    result.Errors.Total.Lof = int.Parse(m.Groups[3].Value);
                    result.Errors.Total.Es = int.Parse(m.Groups[4].Value);

                    // The second block fills LatestDay and the third fills Current.
                    m = m.NextMatch();

                    result.Errors.LatestDay.Crc = int.Parse(m.Groups[1].Value);
                    result.Errors.LatestDay.Los = int.Parse(m.Groups[2].Value);
                    result.Errors.LatestDay.Lof = int.Parse(m.Groups[3].Value);
                    result.Errors.LatestDay.Es = int.Parse(m.Groups[4].Value);

                    m = m.NextMatch();

                    result.Errors.Current.Crc = int.Parse(m.Groups[1].Value);
                    result.Errors.Current.Los = int.Parse(m.Groups[2].Value);
                    result.Errors.Current.Lof = int.Parse(m.Groups[3].Value);
                    result.Errors.Current.Es = int.Parse(m.Groups[4].Value);

                    // These three steps skip the fourth and fifth blocks and land on the sixth,
                    // which fills M30Min; the seventh and eighth then fill M45Min and M60Min.
                    m = m.NextMatch();
                    m = m.NextMatch();
                    m = m.NextMatch();

                    result.Errors.M30Min.Crc = int.Parse(m.Groups[1].Value);
                    result.Errors.M30Min.Los = int.Parse(m.Groups[2].Value);
                    result.Errors.M30Min.Lof = int.Parse(m.Groups[3].Value);
                    result.Errors.M30Min.Es = int.Parse(m.Groups[4].Value);

                    m = m.NextMatch();

                    result.Errors.M45Min.Crc = int.Parse(m.Groups[1].Value);
                    result.Errors.M45Min.Los = int.Parse(m.Groups[2].Value);
                    result.Errors.M45Min.Lof = int.Parse(m.Groups[3].Value);
                    result.Errors.M45Min.Es = int.Parse(m.Groups[4].Value);

                    m = m.NextMatch();

                    result.Errors.M60Min.Crc = int.Parse(m.Groups[1].Value);
                    result.Errors.M60Min.Los = int.Parse(m.Groups[2].Value);
                    result.Errors.M60Min.Lof = int.Parse(m.Groups[3].Value);
                    result.Errors.M60Min.Es = int.Parse(m.Groups[4].Value);

                }
                catch (FormatException) { }
            }

            return result;
        }


        /// <summary>
        /// Returns the router's uptime in seconds as a double; a missing match makes double.Parse
        /// throw FormatException.
        /// </summary>
        private double GetUptime()
        {
            string uptimeText = _routerHttp.SendCommand("cat /proc/uptime");

            Match uptimeMatch = Regex.Match(uptimeText, "([0-9]*\\.[0-9]*) ([0-9]*\\.[0-9]*)");

            return double.Parse(uptimeMatch.Groups[1].Value, CultureInfo.InvariantCulture); // Only the first part (uptime in seconds).
        }

        /// <summary>
        /// Reads the byte counters of the atm0 interface.
        /// </summary>
        private uint[] GetBytesTransferred()
        {
            string ifConfigResult = _routerHttp.SendCommand("ifconfig atm0");

            // The .* does not cross a newline, so RX and TX counters must sit on the same line of
            // the ifconfig output.
            Match m = Regex.Match(ifConfigResult, "RX bytes:([0-9]*).*TX bytes:([0-9]*)");

            // The order is reversed on purpose: index 0 holds TX bytes and index 1 holds RX bytes;
            // uint.Parse throws OverflowException above 4294967295.
            return new uint[]{ uint.Parse(m.Groups[2].Value), uint.Parse(m.Groups[1].Value) };
        }

        /// <summary>
        /// Calls the static Parse(string) of T on each listed group through reflection; empty
        /// groups are skipped, so the list can be shorter than groups, and no match gives an empty
        /// list.
        /// </summary>
        private List<T> RegexAndParse<T>(string input, string pattern, int[] groups)
        {
            Match m = Regex.Match(input, pattern);

            List<T> result = new List<T>();

            if (m.Success)
            {
                foreach (int i in groups)
                {
                    if (m.Groups[i].Value != "")
                    {
                        // Parse runs with the current culture, and an exception thrown inside it
                        // reaches the caller wrapped in TargetInvocationException.
                        result.Add((T)typeof(T).GetMethod("Parse", new Type[] { typeof(string) }).Invoke(null, new object[] { m.Groups[i].Value }));
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Single-group form: RegexAndParse&lt;int&gt;("Pid:\t42", "Pid:[\t ]+([0-9]*)", 1) returns
        /// 42, while "Pid:\t" or no match at all returns default(T), which is 0 for int.
        /// </summary>
        private T RegexAndParse<T>(string input, string pattern, int group)
        {
            Match m = Regex.Match(input, pattern);

            T result = default(T);

            if (m.Success)
            {
                if (m.Groups[group].Value != "")
                {
                    result = (T)typeof(T).GetMethod("Parse", new Type[] { typeof(string) }).Invoke(null, new object[] { m.Groups[group].Value });
                }
            }

            return result;
        }

        private string GetLanMacAddress()
        {
            var ifConfigResult = _routerHttp.SendCommand("ifconfig ath0");
            // Only uppercase hex digits and colons are captured, so the result is an empty string
            // when HWaddr is absent or followed by lowercase digits.
            var m = Regex.Match(ifConfigResult, "HWaddr ([A-F0-9:]*)");
            // Colons are stripped; the cached result in RouterData is a non-null string even when
            // empty, so it is not fetched again.
            return m.Groups[1].Value.Replace(":", "");
        }

        private static string QuoteShellArgument(string value)
        {
            // Wraps the value in single quotes and rewrites each inner quote as close-quote,
            // escaped quote, reopen, so it's becomes 'it'\''s'; null becomes ''.
            return "'" + (value ?? "").Replace("'", "'\\''") + "'";
        }

        #endregion

        #region Subtypes

        /// <summary>
        /// Other is set to 0, so it has the same value as HighPriority and the two compare equal.
        /// </summary>
        public enum ProcessPriority
        {
            HighPriority, // <
            Normal, // [space]
            LowPriority, // N
            Other = 0
        }

        /// <summary>
        /// Other is set to 0, so it has the same value as UninterruptibleSleep.
        /// </summary>
        public enum ProcessRunState
        {
            UninterruptibleSleep, // D
            Running, // R
            InterruptibleSleep, // S
            Stopped, // T
            Other = 0
        }

        /// <summary>
        /// One row of ps output as parsed by GetProcessList.
        /// </summary>
        public class RouterProcess
        {
            public int Pid;
            public string UserId;
            public int VmSize;
            public ProcessRunState RunState;
            public bool isPaging;
            public ProcessPriority Priority;
            public string CommandLine;
        }

        /// <summary>
        /// Extra fields are filled only by GetDetailedProcessInfo from /proc status and environ
        /// text.
        /// </summary>
        public class RouterProcessDetailed : RouterProcess
        {
            public string Name;
            public Int16 SleepAverage;
            public int VmRSS;
            public int VmData;
            public int VmStk;
            public int VmExe;
            public int VmLib;
            public int Threads;
            public Dictionary<string, string> Environment;
        }

        public enum PowerState
        {
            L0, // 'Full'
            L1, // 'Idle' e.g. When internet has been inactive for a while
            L2,
            L3
        }

        public struct Error
        {
            public int Crc;
            public int Los;
            public int Lof;
            public int Es;
        }

        /// <summary>
        /// One set of four counters per block of the stats output, in the order
        /// GetConnectionDetails walks them.
        /// </summary>
        public struct ErrorDetails
        {
            public Error Total;
            public Error LatestDay;
            public Error Current;
            public Error M30Min;
            public Error M45Min;
            public Error M60Min;
        }

        /// <summary>
        /// GetConnectionDetails fills one of these for each direction of the line.
        /// </summary>
        public struct SyncDetails
        {
            public decimal SnrMargin;
            public decimal Attenuation;
            public decimal Power;
            public int MaxAttainableRate;
            public int SyncRate;
            public int ErroredSeconds;
        }

        public struct ConnectionDetails
        {
            public string Status;
            public PowerState PowerState;
            public string Mode;
            public string Channel;

            public SyncDetails DownstreamSync;
            public SyncDetails UpstreamSync;
            public ErrorDetails Errors;
        }

        #endregion

        /// <summary>
        /// RouterInfo is non-null as soon as construction ends, yet no command has been sent at
        /// that point.
        /// </summary>
        public DG834GT(RouterHttp routerHttp)
        {
            this._routerHttp = routerHttp;

            this.Update();
        }

        /// <summary>
        /// Replacing the snapshot is how callers get fresh values; references to the old RouterData
        /// keep their cached data.
        /// </summary>
        public void Update()
        {
            RouterInfo = new RouterData(this);
        }

        #region Misc methods

        /// <summary>
        /// Sends two commands and joins their raw output under text headers, with no parsing.
        /// </summary>
        public string GetAdvancedStats()
        {
            return String.Format(
"------------------------------\r\nadslctl info --linediag\r\n------------------------------\r\n\r\n{0}\r\n\r\n" +
"------------------------------\r\nadslctl info --stats\r\n------------------------------\r\n\r\n{1}",
                _routerHttp.SendCommand("adslctl info --linediag"),
                _routerHttp.SendCommand("adslctl info --stats"));
        }

        public string GetPing(string hostname)
        {
            // The hostname is quoted before it is placed in the command; ping sends five requests.
            return _routerHttp.SendCommand("ping -c 5 " + QuoteShellArgument(hostname));
        }

        public void SetTargetSnrm(double targetSnrm)
        {
            // The value is formatted with N1 in the invariant culture, so 6 is sent as "6.0".
            _routerHttp.SendCommand(String.Format(CultureInfo.InvariantCulture, "adslctl configure --snr {0:N1}", targetSnrm));
        }

        public double PerformSpeedTest(string url, double size)
        {
            // Uptime is printed before and after the download in one command, so both readings
            // come from the router's own clock.
            string result = _routerHttp.SendCommand(String.Format("cat /proc/uptime; wget -O /dev/null {0}; cat /proc/uptime", QuoteShellArgument(url)));

            Match m = Regex.Match(result, "([0-9]*\\.[0-9]*) ([0-9]*\\.[0-9]*)\n");
            double firstTime = double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
            // The second uptime line is the next match; if wget prints nothing matching the
            // pattern, these are the two readings from /proc/uptime.
            double secondTime = double.Parse(m.NextMatch().Groups[1].Value, CultureInfo.InvariantCulture);

            double interval = secondTime - firstTime;
            // Returns size per second in whatever unit size uses: size 1000 with readings 100.0
            // and 104.0 gives 250; an interval of 0 gives Infinity.
            return size / interval;
        }

        public bool KillProcess(int pid)
        {
            // The pid is formatted as a plain integer into the kill command.
            string result = _routerHttp.SendCommand(String.Format("kill {0:G0}", pid));

            // Only output that begins with "kill:" counts as failure, so empty output or any other
            // text returns true.
            if (result.StartsWith("kill:"))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Sends one adslctl command and returns without reading its output.
        /// </summary>
        public void Resync()
        {
            _routerHttp.SendCommand("adslctl connection --up");
        }

        public void Reboot()
        {
            _routerHttp.SendCommand("reboot");
        }

        public RouterProcessDetailed GetDetailedProcessInfo(int pid)
        {
            RouterProcessDetailed result = new RouterProcessDetailed();

            // Three /proc files are printed in one command with a marker line between them; NUL
            // separators in cmdline and environ are turned into spaces so each fits on one line.
            string procText = _routerHttp.SendCommand(String.Format("cat /proc/{0:G}/cmdline; echo @\\$@; cat /proc/{0:G}/environ; echo @\\$@; cat /proc/{0:G}/status", pid)).Replace("\0", " ");

            // Single-line mode lets the capture span newlines up to the first marker, giving the
            // command line text.
            result.CommandLine = Regex.Match(procText, "(?s)(.*?)@\\$@").Groups[1].Value;

            // Output from cat beginning "cat:" means the files could not be read, for example when
            // the process no longer exists; then every other field keeps its default.
            if (Regex.Match(result.CommandLine, "cat:(.*)").Success)
            {
                result.CommandLine = null;
            }
            else
            {
                result.Environment = new Dictionary<string, string>();

                // The environ text is found right after the escaped command line and its marker;
                // it is split on spaces, so values containing spaces break into pieces.
                string[] envPairs = Regex.Match(procText, Regex.Escape(result.CommandLine) + "@\\$@\n(.*)@\\$@").Groups[1].Value.Split(' ');

                foreach (string pair in envPairs)
                {
                    string[] parts = pair.Split('=');

                    // Pieces with no '=' or more than one are dropped; Dictionary.Add throws if a
                    // name repeats.
                    if (parts.Length == 2)
                    {
                        result.Environment.Add(parts[0], parts[1]);
                    }
                }

                result.Name = Regex.Match(procText, "Name:[\t ]+(.*)\n").Groups[1].Value;
                // Takes the text before " (", so "S (sleeping)" gives "S" for the state lookup.
                result.RunState = StringToRunState(Regex.Match(procText, "State:[\t ]+(.*) \\(").Groups[1].Value);
                // Captures everything before the percent sign and parses it as a short through
                // RegexAndParse.
                result.SleepAverage = RegexAndParse<short>(procText, "SleepAVG:[\t ]+(.*)%", 1);
                result.Pid = RegexAndParse<int>(procText, "Pid:[\t ]+([0-9]*)", 1);
                result.VmSize = RegexAndParse<int>(procText, "VmSize:[\t ]+([0-9]*)", 1);
                result.VmRSS = RegexAndParse<int>(procText, "VmRSS:[\t ]+([0-9]*)", 1);
                result.VmData = RegexAndParse<int>(procText, "VmData:[\t ]+([0-9]*)", 1);
                result.VmStk = RegexAndParse<int>(procText, "VmStk:[\t ]+([0-9]*)", 1);
                result.VmExe = RegexAndParse<int>(procText, "VmExe:[\t ]+([0-9]*)", 1);
                result.VmLib = RegexAndParse<int>(procText, "VmLib:[\t ]+([0-9]*)", 1);
                result.Threads = RegexAndParse<int>(procText, "Threads:[\t ]+([0-9]*)", 1);
            }

            return result;
        }

        /// <summary>
        /// One snapshot of router data whose values are each fetched on first read and then kept
        /// for the snapshot's life.
        /// </summary>
        public class RouterData
        {
            /// <summary>
            /// Records when the snapshot was created, not when any value was actually fetched.
            /// </summary>
            public DateTime LastUpdated { get; private set; }

            private DG834GT _routerCommand;

            private string _lanMacAddress = null;

            public string LanMacAddress
            {
                get { if (_lanMacAddress == null) { _lanMacAddress = _routerCommand.GetLanMacAddress(); } return _lanMacAddress; }
            }
            
            private ConnectionDetails? _connectionDetails = null;

            public ConnectionDetails ConnectionDetails
            {
                // The nullable field marks whether a fetch has happened, since the struct itself
                // cannot be null.
                get { if (_connectionDetails == null) { _connectionDetails = _routerCommand.GetConnectionDetails(); } return _connectionDetails.GetValueOrDefault(); }
            }

            private List<RouterProcess> _processList = null;

            public List<RouterProcess> ProcessList
            {
                get { if (_processList == null) { _processList = _routerCommand.GetProcessList(); } return _processList; }
            }

            private Dictionary<int, int> _bitLoading = null;

            public Dictionary<int, int> BitLoading
            {
                get { if (_bitLoading == null) { _bitLoading = _routerCommand.GetBitLoading(); } return _bitLoading; }
            }

            private Dictionary<int, double> _snr = null;

            public Dictionary<int, double> Snr
            {
                get { if (_snr == null) { _snr = _routerCommand.GetSnrTable(); } return _snr; }
            }

            private Dictionary<int, double> _hlog = null;

            public Dictionary<int, double> Hlog
            {
                get { if (_hlog == null) { _hlog = _routerCommand.GetHlogTable(); } return _hlog; }
            }

            private Dictionary<int, double> _qln = null;

            public Dictionary<int, double> Qln
            {
                get { if (_qln == null) { _qln = _routerCommand.GetQlnTable(); } return _qln; }
            }

            private double? _uptime = null;

            public double Uptime
            {
                // GetValueOrDefault unwraps the cached value; after the first read it is never
                // refetched for this snapshot.
                get { if (_uptime == null) { _uptime = _routerCommand.GetUptime(); } return _uptime.GetValueOrDefault(); }
            }

            private uint[] _bytesTransferred = null;

            public uint[] BytesTransferred
            {
                // Returns the cached array itself, ordered TX then RX as built by
                // GetBytesTransferred.
                get { if (_bytesTransferred == null) { _bytesTransferred = _routerCommand.GetBytesTransferred(); } return _bytesTransferred; }
            }

            /// <summary>
            /// Only stores the owner and time; every fetch is deferred to the property getters.
            /// </summary>
            public RouterData(DG834GT routerCommand)
            {
                LastUpdated = DateTime.Now;
                _routerCommand = routerCommand;
            }
        }

        #endregion
    }
}
