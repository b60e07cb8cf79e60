using System;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using cymeDex.Router.StandIn;
using Xunit;

namespace cymeDex.Router.Tests
{
    /// <summary>
    /// Each test runs DG834GT over the real RouterHttp against a fresh router stand-in.
    /// </summary>
    public class DG834GTTests : IDisposable
    {
        /// <summary>
        /// Built per instance, so no test sees a process killed, a target margin changed or
        /// counters moved by another test.
        /// </summary>
        private RouterStandIn _standIn = new RouterStandIn(FreePort());
        private DG834GT _router;

        /// <summary>
        /// A culture that writes 6.5 as 6,5 and reads "6.5" as 65, for the jobs that send or read decimals.
        /// </summary>
        private static readonly CultureInfo CommaDecimals = new CultureInfo("de-DE");

        public DG834GTTests()
        {
            _router = new DG834GT(new RouterHttp(_standIn.Address));
        }

        public void Dispose()
        {
            _standIn.Dispose();
        }

        private static int FreePort()
        {
            // Port 0 asks the operating system for any unused port; it is read back after Start
            // and released by Stop so that an HttpListener can bind it next.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Serves one download of the given size on loopback, for the router's wget.
        /// </summary>
        private static string ServeDownload(int size)
        {
            string url = "http://127.0.0.1:" + FreePort() + "/";
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            // Only the first request is answered, with size zero bytes, and the listener then
            // closes itself, so each URL serves one download.
            listener.GetContextAsync().ContinueWith(t => { t.Result.Response.OutputStream.Write(new byte[size]); t.Result.Response.Close(); listener.Close(); });
            return url;
        }

        [Fact]
        public void LanMacAddress()
        {
            Assert.Equal("021F335A0C41", _router.RouterInfo.LanMacAddress);
        }

        [Fact]
        public void ConnectionDetails()
        {
            CultureInfo.CurrentCulture = CommaDecimals;
            _router.Resync();
            DG834GT.ConnectionDetails details = _router.RouterInfo.ConnectionDetails;
            var bits = _router.RouterInfo.BitLoading;

            Assert.Equal("Showtime", details.Status);
            Assert.Equal(DG834GT.PowerState.L0, details.PowerState);
            Assert.Equal("G.DMT", details.Mode);
            Assert.Equal("Fast", details.Channel);
            // Each loaded bit is 4 Kbps at 4000 symbols a second; tones 32 and up are downstream,
            // and tones 0 to 5 carry no bits, so summing everything under 32 gives only the
            // upstream tones 6 to 31.
            Assert.Equal(bits.Where(b => b.Key >= 32).Sum(b => b.Value) * 4, details.DownstreamSync.SyncRate);
            Assert.Equal(bits.Where(b => b.Key < 32).Sum(b => b.Value) * 4, details.UpstreamSync.SyncRate);
            // Max rate sums each tone's headroom over 3.01 dB unfloored and uncapped, so it is
            // never below the sync rate; at a 3 km loop, tone 32 carries 6 bits and tone 255
            // carries 3, roughly 4000 Kbps in all.
            Assert.InRange(details.DownstreamSync.MaxAttainableRate, details.DownstreamSync.SyncRate, 8000);
            // Bits are floored, so each tone keeps the 6 dB target plus the fraction of a bit
            // dropped, under 3.01 dB; the average falls between 6 and 9.01.
            Assert.InRange(details.DownstreamSync.SnrMargin, 6m, 9m);
            Assert.True(details.DownstreamSync.Attenuation > details.UpstreamSync.Attenuation);
            // Downstream loads 224 tones at -40 dBm/Hz, about 19.9 dBm, against 26 upstream tones
            // at -38 dBm/Hz, about 12.5 dBm.
            Assert.True(details.DownstreamSync.Power > details.UpstreamSync.Power);
            // The resync shows as one loss of signal in every block that covers it.
            DG834GT.ErrorDetails errors = details.Errors;
            Assert.Equal(new[] { 1, 1, 1, 1, 1 }, new[] { errors.Total.Los, errors.Current.Los, errors.M30Min.Los, errors.M45Min.Los, errors.M60Min.Los });
        }

        [Fact]
        public void ConnectionDetailsOfALineThatCannotSync()
        {
            // No tone's SNR reaches 9.75 + 60 dB plus the 6.02 dB of two bits (the best, tone 6,
            // is about 45.9 dB), so every tone gets 0 bits, the line leaves showtime and the stats
            // print only Idle with no rate rows.
            _router.SetTargetSnrm(60);
            _router.Resync();

            Assert.Equal("Idle", _router.RouterInfo.ConnectionDetails.Status);
            Assert.Equal(0, _router.RouterInfo.ConnectionDetails.DownstreamSync.SyncRate);
        }

        [Fact]
        public void ProcessList()
        {
            var init = _router.RouterInfo.ProcessList.Single(p => p.Pid == 1);

            Assert.Equal("root", init.UserId);
            Assert.Equal(284, init.VmSize);
            Assert.Equal("init", init.CommandLine);
            // Pid 3 is a kernel thread with VmSize 0, which ps prints as a blank column; the test
            // expects that to read as 0.
            Assert.Equal(0, _router.RouterInfo.ProcessList.Single(p => p.Pid == 3).VmSize);
        }

        [Fact]
        public void ProcessListStatusColumns()
        {
            var processes = _router.RouterInfo.ProcessList;
            var init = processes.Single(p => p.CommandLine == "init");
            var ps = processes.Single(p => p.CommandLine == "ps -w");

            // The ps Stat letters are S for interruptible sleep, R for running, W for no resident
            // pages, N for low priority and < for high priority; ps lists itself with R.
            Assert.Equal(DG834GT.ProcessRunState.InterruptibleSleep, init.RunState);
            Assert.False(init.isPaging);
            Assert.Equal(DG834GT.ProcessPriority.Normal, init.Priority);
            Assert.Equal(DG834GT.ProcessRunState.Running, ps.RunState);
            Assert.True(processes.Single(p => p.CommandLine == "[keventd]").isPaging);
            Assert.Equal(DG834GT.ProcessPriority.LowPriority, processes.Single(p => p.CommandLine == "[ksoftirqd_CPU0]").Priority);
            Assert.Equal(DG834GT.ProcessPriority.HighPriority, processes.Single(p => p.CommandLine == "[mtdblockd]").Priority);
        }

        [Fact]
        public void PerToneTables()
        {
            CultureInfo.CurrentCulture = CommaDecimals;
            var tones = Enumerable.Range(0, 256);

            Assert.Equal(tones, _router.RouterInfo.BitLoading.Keys);
            Assert.Equal(tones, _router.RouterInfo.Snr.Keys);
            Assert.Equal(tones, _router.RouterInfo.Hlog.Keys);
            Assert.Equal(tones, _router.RouterInfo.Qln.Keys);
            // Each tone's SNR is the transmit PSD (-40 dBm/Hz downstream) plus Hlog, over QLN.
            Assert.Equal(-40 + _router.RouterInfo.Hlog[100] - _router.RouterInfo.Qln[100], _router.RouterInfo.Snr[100], 3);
            // Tone 0 is a voice tone with SNR 0, so its headroom is negative and it carries 0
            // bits; tone 40 has an SNR of about 32.8 dB, which leaves 17 dB of headroom and 5
            // bits.
            Assert.Equal(0, _router.RouterInfo.BitLoading[0]);
            Assert.InRange(_router.RouterInfo.BitLoading[40], 2, 15);
        }

        [Fact]
        public void UptimeAndUpdate()
        {
            CultureInfo.CurrentCulture = CommaDecimals;
            DG834GT.RouterData old = _router.RouterInfo;
            double uptime = old.Uptime;
            Thread.Sleep(200);
            _router.Update();

            Assert.Equal(uptime, old.Uptime);
            // /proc/uptime is printed with two decimals, so 0.19 rather than 0.2 allows for
            // rounding after the 200 ms sleep.
            Assert.InRange(_router.RouterInfo.Uptime - uptime, 0.19, 5);
        }

        [Fact]
        public void BytesTransferredAndSpeedTest()
        {
            CultureInfo.CurrentCulture = CommaDecimals;
            // Only wget moves the atm0 counters: the URL's length counts as sent and the body as
            // received, which gives the pair URL length, then 400000.
            Assert.Equal(new uint[] { 0, 0 }, _router.RouterInfo.BytesTransferred);
            string url = ServeDownload(400000);
            int syncRate = _router.RouterInfo.ConnectionDetails.DownstreamSync.SyncRate;

            // 400000 bytes are 3200 Kbit, so the rate comes in Kbps, a little under the sync rate.
            Assert.InRange(_router.PerformSpeedTest(url, 3200), syncRate * 0.8, syncRate * 1.05);
            _router.Update();
            Assert.Equal(new uint[] { (uint)url.Length, 400000 }, _router.RouterInfo.BytesTransferred);
        }

        [Fact]
        public void AdvancedStats()
        {
            string stats = _router.GetAdvancedStats();

            Assert.Contains("adslctl info --linediag\r\n", stats);
            Assert.Contains("Loop Attn(dB):", stats);
            Assert.Contains("Status: Showtime\n", stats);
        }

        [Fact]
        public void Ping()
        {
            Assert.Contains("5 packets transmitted, 5 packets received", _router.GetPing("localhost"));
            Assert.StartsWith("ping: bad address 'no such host'", _router.GetPing("no such host"));
        }

        [Fact]
        public void TargetSnrMarginAndResync()
        {
            CultureInfo.CurrentCulture = CommaDecimals;
            int syncRate = _router.RouterInfo.ConnectionDetails.DownstreamSync.SyncRate;
            // Six extra decibels of margin cost about two bits a tone, since a bit is 3.01 dB, so
            // downstream sync drops; flooring keeps every tone's margin at 12 dB or more.
            _router.SetTargetSnrm(12);
            _router.Resync();
            _router.Update();

            Assert.True(_router.RouterInfo.ConnectionDetails.DownstreamSync.SyncRate < syncRate);
            Assert.True(_router.RouterInfo.ConnectionDetails.DownstreamSync.SnrMargin >= 12);
        }

        [Fact]
        public void KillProcess()
        {
            Assert.True(_router.KillProcess(110));
            Assert.False(_router.KillProcess(110));
            _router.Update();

            Assert.DoesNotContain(_router.RouterInfo.ProcessList, p => p.Pid == 110);
        }

        [Fact]
        public void Reboot()
        {
            _router.KillProcess(110);
            // The sleep makes the uptime before the reboot clearly larger than the restarted clock
            // that follows it; the reboot also restores the starting process table, which brings
            // pid 110 back.
            Thread.Sleep(300);
            double uptime = _router.RouterInfo.Uptime;
            _router.Reboot();
            _router.Update();

            Assert.True(_router.RouterInfo.Uptime < uptime);
            Assert.Contains(_router.RouterInfo.ProcessList, p => p.Pid == 110);
        }

        [Fact]
        public void DetailedProcessInfo()
        {
            DG834GT.RouterProcessDetailed httpd = _router.GetDetailedProcessInfo(110);

            // /proc/110/cmdline ends each argument with a NUL, and the expected text has each NUL
            // as a space, the last one included.
            Assert.Equal("/usr/sbin/httpd -h /www ", httpd.CommandLine);
            Assert.Equal("/bin:/sbin:/usr/bin:/usr/sbin", httpd.Environment["PATH"]);
            Assert.Equal("httpd", httpd.Name);
            Assert.Equal(DG834GT.ProcessRunState.InterruptibleSleep, httpd.RunState);
            Assert.Equal(110, httpd.Pid);
            Assert.Equal(400, httpd.VmSize);
            Assert.Equal(200, httpd.VmRSS);
            Assert.Equal(1, httpd.Threads);
        }

        [Fact]
        public void DetailedProcessInfoOfAMissingPid()
        {
            // Pid 999 is not in the table, so the cat of its files prints No such file or
            // directory and every field is expected to keep its default.
            DG834GT.RouterProcessDetailed missing = _router.GetDetailedProcessInfo(999);

            Assert.Null(missing.CommandLine);
            Assert.Null(missing.Environment);
            Assert.Equal(0, missing.Pid);
        }
    }
}
