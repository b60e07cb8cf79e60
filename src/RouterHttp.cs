using System;
using System.Net.Http;

namespace cymeDex.Router
{
    public class RouterHttp
    {
        private string _address;
        private HttpClient _httpClient = new HttpClient();

        public RouterHttp(string address)
        {
            // The URL of the router's command page, for example http://127.0.0.1:8080/.
            this._address = address;
        }

        /// <summary>
        /// Runs a shell command on the router.
        /// </summary>
        /// <param name="command">
        /// The command line, as the router's shell receives it.
        /// </param>
        /// <returns>
        /// What the command printed, as the router sent it.
        /// </returns>
        public string SendCommand(string command)
        {
            return _httpClient.GetStringAsync(_address + "?cmd=" + Uri.EscapeDataString(command)).GetAwaiter().GetResult();
        }
    }
}
