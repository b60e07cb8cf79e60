// A stand-in for the router, a device, not a rebuilt router: the state it keeps while it runs (clock,
// line, process table, interface counters) and the few shell commands that the library sends,
// answered from that state. stdout and stderr come back together, as one text.
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using static System.FormattableString;

namespace cymeDex.Router.StandIn;

public class RouterState
{
    private record Process(int Pid, string User, int VmSize, string Stat, string Name, string[] Args, string[] Environment);

    private const string MacAddress = "02:1F:33:5A:0C:41";
    private static readonly HttpClient Http = new HttpClient();

    private readonly Stopwatch _clock = new Stopwatch();
    private double _busy;
    private double _targetMargin = 6.0;
    private Line _line;
    private List<double> _retrains;
    private List<Process> _processes;
    private int _nextPid;
    private long _lanRx, _lanTx, _atmRx, _atmTx;

    public RouterState() => Boot();

    private double Uptime => _clock.Elapsed.TotalSeconds;

    // Starting again restores the process table, clears the counters and trains the line anew.
    private void Boot()
    {
        _clock.Restart();
        _busy = 0;
        _line = new Line(_targetMargin);
        _retrains = new List<double>();
        _processes = StartingProcesses();
        _nextPid = 300;
        _lanRx = _lanTx = _atmRx = _atmTx = 0;
    }

    private static List<Process> StartingProcesses()
    {
        string[] env = ["HOME=/", "PATH=/bin:/sbin:/usr/bin:/usr/sbin", "TERM=vt102"];
        return
        [
            new(1, "root", 284, "S  ", "init", ["init"], env),
            new(2, "root", 0, "SW ", "keventd", [], []),
            new(3, "root", 0, "SWN", "ksoftirqd_CPU0", [], []),
            new(4, "root", 0, "SW ", "kswapd", [], []),
            new(5, "root", 0, "SW<", "mtdblockd", [], []),
            new(62, "root", 312, "S  ", "syslogd", ["/usr/sbin/syslogd", "-m", "0"], env),
            new(110, "root", 400, "S  ", "httpd", ["/usr/sbin/httpd", "-h", "/www"], env),
            new(152, "root", 260, "S  ", "udhcpd", ["udhcpd", "/tmp/udhcpd.conf"], env),
            new(201, "nobody", 244, "S  ", "dnsmasq", ["dnsmasq", "-u", "nobody"], env),
        ];
    }

    /// <summary>
    /// Runs a command line, as the router's shell would, and returns what it printed.
    /// </summary>
    public string Run(string commandLine)
    {
        double started = Uptime;
        var output = new StringBuilder();
        foreach (string[] words in Parse(commandLine))
        {
            output.Append(Run(words));
        }
        _busy += Math.Max(0, Uptime - started);
        _lanRx += commandLine.Length;
        _lanTx += output.Length;
        return output.ToString();
    }

    // Splits a command line as the shell does for these few forms: ';' between commands, single
    // quotes literal, outside them a backslash keeps the next character. Nothing is expanded.
    private static IEnumerable<string[]> Parse(string commandLine)
    {
        var words = new List<string>();
        StringBuilder word = null;
        for (int i = 0; i < commandLine.Length; i++)
        {
            char c = commandLine[i];
            if (c is ' ' or '\t' or ';')
            {
                if (word != null) words.Add(word.ToString());
                word = null;
                if (c == ';' && words.Count > 0) { yield return words.ToArray(); words.Clear(); }
                continue;
            }
            word ??= new StringBuilder();
            // Double quotes, pipes and redirections get no meaning here and stay plain characters,
            // unlike a POSIX shell, which treats them as quoting and operators.
            if (c == '\'')
            {
                int end = commandLine.IndexOf('\'', i + 1);
                // An unclosed quote runs to the end of the line here, where a POSIX shell stops
                // with a syntax error.
                if (end < 0) end = commandLine.Length;
                word.Append(commandLine, i + 1, end - i - 1);
                i = end;
            }
            else
            {
                word.Append(c == '\\' && i + 1 < commandLine.Length ? commandLine[++i] : c);
            }
        }
        if (word != null) words.Add(word.ToString());
        if (words.Count > 0) yield return words.ToArray();
    }

    private string Run(string[] words)
    {
        switch (words)
        {
            case ["ifconfig", "ath0"]: return Ifconfig("ath0", "Ethernet  HWaddr " + MacAddress, _lanRx, _lanTx);
            case ["ifconfig", "atm0"]: return Ifconfig("atm0", "UNSPEC", _atmRx, _atmTx);
            case ["adslctl", "info", "--stats"]: return Stats();
            case ["adslctl", "info", "--linediag"]: return LineDiag();
            case ["adslctl", "info", "--Bits"]: return ToneTable("bits allocation", "Bits", t => _line.Bits[t], "F0");
            case ["adslctl", "info", "--SNR"]: return ToneTable("SNR", "SNR (dB)", t => Line.Snr(t));
            case ["adslctl", "info", "--Hlog"]: return ToneTable("Hlog", "Hlog (dB)", t => Line.Hlog(t));
            case ["adslctl", "info", "--QLN"]: return ToneTable("QLN", "QLN (dBm/Hz)", t => Line.Qln(t));
            case ["adslctl", "configure", "--snr", var margin] when double.TryParse(margin, NumberStyles.Float, CultureInfo.InvariantCulture, out double target):
                _targetMargin = target;
                return "";
            case ["adslctl", "connection", "--up"]:
                _line = new Line(_targetMargin);
                _retrains.Add(Uptime);
                return "";
            case ["ps", "-w"]: return ProcessList();
            case ["kill", var pid]:
                // The process leaves the table at once; a real kill only sends SIGTERM, which a
                // process may catch or ignore.
                return _processes.RemoveAll(p => p.Pid.ToString() == pid) > 0 ? "" : "kill: cannot kill pid " + pid + ": No such process\n";
            case ["cat", "/proc/uptime"]:
                double uptime = Uptime;
                // On Linux the second field is time spent idle; here it is uptime less the time
                // spent answering commands.
                return Invariant($"{uptime:F2} {uptime - _busy:F2}\n");
            case ["cat", var path]: return ProcFile(path);
            case ["echo", .. var text]: return string.Join(" ", text) + "\n";
            case ["ping", "-c", var count, var host] when int.TryParse(count, out int n) && n > 0: return Ping(n, host);
            case ["wget", "-O", "/dev/null", var url]: return Wget(url);
            case ["reboot"]:
                Boot();
                return "";
            default: return "sh: " + words[0] + ": not found\n";
        }
    }

    private static string Ifconfig(string name, string encap, long rx, long tx)
    {
        return Invariant($"{name,-10}Link encap:{encap}\n          UP RUNNING  MTU:1500  Metric:1\n          RX bytes:{rx} ({rx / 1024.0:F1} KiB)  TX bytes:{tx} ({tx / 1024.0:F1} KiB)\n");
    }

    // One row a direction: downstream, then upstream.
    private static string Row(string label, Func<bool, double> value, string format = "F1")
    {
        return label + "\t" + value(false).ToString(format, CultureInfo.InvariantCulture) + "\t\t" + value(true).ToString(format, CultureInfo.InvariantCulture) + "\n";
    }

    private string Stats()
    {
        const string heading = "adslctl: ADSL driver and PHY status\n";
        if (!_line.InShowtime) return heading + "Status: Idle\nPower State:\tL3\n";

        var text = new StringBuilder(heading + "Status: Showtime\nPower State:\tL0\nMode:\t\t\tG.DMT\nChannel:\t\tFast\n\t\t\tDown\t\tUp\n");
        text.Append(Row("SNR (dB):", _line.Margin));
        text.Append(Row("Attn(dB):", _line.Attenuation));
        text.Append(Row("Pwr(dBm):", _line.Power));
        text.Append(Row("Max(Kbps):", up => _line.MaxRate(up), "F0"));
        text.Append(Row("Rate (Kbps):", up => _line.Rate(up), "F0"));

        // The error-counter blocks, in the order that the library walks them.
        double now = Uptime, day = now - now % 86400, quarter = now - now % 900;
        text.Append(Errors("Total", 0, now));
        text.Append(Errors("Latest 1 day", day, now));
        text.Append(Errors("Latest 15 minutes", quarter, now));
        text.Append(Errors("Previous 1 day", day - 86400, day));
        text.Append(Errors("Previous 15 minutes", quarter - 900, quarter));
        text.Append(Errors("Latest 30 minutes", now - 1800, now));
        text.Append(Errors("Latest 45 minutes", now - 2700, now));
        text.Append(Errors("Latest 60 minutes", now - 3600, now));
        return text.ToString();
    }

    // CRC errors come at a rate that halves with every 3 dB of downstream margin, and each retrain
    // is a loss of signal.
    private string Errors(string heading, double from, double to)
    {
        from = Math.Max(0, from);
        int seconds = (int)Math.Max(0, to - from);
        int crc = (int)(seconds * 0.02 * Math.Pow(2, -_line.Margin(false) / 3));
        int los = _retrains.Count(t => t > from && t <= to);
        return Invariant($"\n{heading} time = {seconds / 60} min {seconds % 60} sec\nCRC = {crc}\nLOS = {los}\nLOF = 0\nES  = {crc - crc / 5}\n");
    }

    private string LineDiag()
    {
        return "adslctl: ADSL line diagnostic\n\t\t\tDown\t\tUp\n"
            + Row("Loop Attn(dB):", _line.Attenuation)
            + Row("SNR avg(dB):", up => Line.Band(up).Average(Line.Snr))
            + Row("QLN avg(dBm/Hz):", up => Line.Band(up).Average(Line.Qln));
    }

    private static string ToneTable(string title, string column, Func<int, double> value, string format = "F4")
    {
        var text = new StringBuilder("adslctl: ADSL " + title + "\nTone number\t" + column);
        for (int t = 0; t < Line.Tones; t++)
        {
            text.Append("\n   " + t + "\t\t" + value(t).ToString(format, CultureInfo.InvariantCulture));
        }
        return text.Append('\n').ToString();
    }

    private string ProcessList()
    {
        var text = new StringBuilder("  PID  Uid     VmSize Stat Command\n");
        // ps lists itself too, running under a new pid each time.
        foreach (Process p in _processes.Append(new Process(_nextPid++, "root", 220, "R  ", "ps", ["ps", "-w"], [])))
        {
            string command = p.Args.Length > 0 ? string.Join(" ", p.Args) : "[" + p.Name + "]";
            text.Append(Invariant($"{p.Pid,5} {p.User,-8} {(p.VmSize > 0 ? p.VmSize.ToString() : ""),6} {p.Stat} {command}\n"));
        }
        return text.ToString();
    }

    private string ProcFile(string path)
    {
        Match m = Regex.Match(path, "^/proc/([0-9]+)/(cmdline|environ|status)$");
        Process p = m.Success ? _processes.Find(q => q.Pid.ToString() == m.Groups[1].Value) : null;
        if (p == null) return "cat: " + path + ": No such file or directory\n";

        switch (m.Groups[2].Value)
        {
            case "cmdline": return string.Concat(p.Args.Select(a => a + "\0"));
            case "environ": return string.Concat(p.Environment.Select(e => e + "\0"));
        }
        bool running = p.Stat[0] == 'R';
        // A real /proc/PID/status also has lines such as PPid, Uid and Gid, which this one leaves
        // out.
        var text = new StringBuilder(Invariant($"Name:\t{p.Name}\nState:\t{p.Stat[0]} ({(running ? "running" : "sleeping")})\nSleepAVG:\t{(running ? 0 : 98)}%\nPid:\t{p.Pid}\n"));
        if (p.VmSize > 0)
        {
            int data = p.VmSize / 8, stack = 8, exe = p.VmSize / 2;
            text.Append(Invariant($"VmSize:\t{p.VmSize,8} kB\nVmRSS:\t{p.VmSize / 2,8} kB\nVmData:\t{data,8} kB\nVmStk:\t{stack,8} kB\nVmExe:\t{exe,8} kB\nVmLib:\t{p.VmSize - exe - data - stack,8} kB\n"));
        }
        return text.Append("Threads:\t1\n").ToString();
    }

    // Pings for real the address that the host resolves to on this machine.
    private static string Ping(int count, string host)
    {
        IPAddress[] addresses;
        try { addresses = Dns.GetHostAddresses(host, AddressFamily.InterNetwork); }
        catch (SocketException) { addresses = []; }
        if (addresses.Length == 0) return "ping: bad address '" + host + "'\n";

        var text = new StringBuilder(Invariant($"PING {host} ({addresses[0]}): 56 data bytes\n"));
        var times = new List<double>();
        using var ping = new Ping();
        for (int seq = 0; seq < count; seq++)
        {
            var watch = Stopwatch.StartNew();
            PingReply reply = ping.Send(addresses[0], 1000, new byte[56]);
            if (reply.Status != IPStatus.Success) continue;
            times.Add(watch.Elapsed.TotalMilliseconds);
            text.Append(Invariant($"64 bytes from {reply.Address}: seq={seq} ttl={reply.Options?.Ttl ?? 64} time={times[^1]:F3} ms\n"));
        }
        text.Append(Invariant($"\n--- {host} ping statistics ---\n{count} packets transmitted, {times.Count} packets received, {(count - times.Count) * 100 / count}% packet loss\n"));
        if (times.Count > 0) text.Append(Invariant($"round-trip min/avg/max = {times.Min():F3}/{times.Average():F3}/{times.Max():F3} ms\n"));
        return text.ToString();
    }

    // Downloads the URL for real, taking as long as the line's downstream sync rate would.
    private string Wget(string url)
    {
        if (!_line.InShowtime) return "wget: can't connect to remote host: Network is unreachable\n";

        double started = Uptime;
        byte[] body;
        try { body = Http.GetByteArrayAsync(url).GetAwaiter().GetResult(); }
        catch (Exception e) { return "wget: " + e.Message + "\n"; }

        double wait = body.Length * 8 / (_line.Rate(false) * 1000.0) - (Uptime - started);
        if (wait > 0) Thread.Sleep(TimeSpan.FromSeconds(wait));
        _atmRx += body.Length;
        _atmTx += url.Length;
        return "Connecting to " + new Uri(url).Authority + "\nnull\t100% |" + new string('*', 32) + "| " + body.Length + "\n";
    }
}
