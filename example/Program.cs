using System;

namespace cymeDex.Router.Example
{
    public static class Program
    {
        /// <summary>
        /// Prints a few values that the router reports. The argument is the URL of the router's
        /// command page, for example http://127.0.0.1:8080/.
        /// </summary>
        public static void Main(string[] args)
        {
            DG834GT router = new DG834GT(new RouterHttp(args[0]));
            DG834GT.ConnectionDetails details = router.RouterInfo.ConnectionDetails;

            Console.WriteLine("Status:    {0}", details.Status);
            Console.WriteLine("Sync rate: {0} Kbps down, {1} Kbps up", details.DownstreamSync.SyncRate, details.UpstreamSync.SyncRate);
            Console.WriteLine("Uptime:    {0} s", router.RouterInfo.Uptime);
            Console.WriteLine("Processes: {0}", router.RouterInfo.ProcessList.Count);
        }
    }
}
