// A stand-in for the router, a device, not a rebuilt router: the HTTP server of its command page. It
// reads cmd from the query, runs it on the router's state and answers with what it printed.
using System.Net;
using System.Text;

namespace cymeDex.Router.StandIn;

public class RouterStandIn : IDisposable
{
    private readonly HttpListener _listener = new HttpListener();
    private readonly RouterState _router = new RouterState();

    public string Address { get; }

    public RouterStandIn(int port)
    {
        Address = "http://127.0.0.1:" + port + "/";
        _listener.Prefixes.Add(Address);
        _listener.Start();
        Task.Run(Serve);
    }

    // One request at a time, as the router's shell runs one command line at a time.
    private async Task Serve()
    {
        while (true)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) when (!_listener.IsListening) { return; }

            byte[] body = Encoding.UTF8.GetBytes(_router.Run(context.Request.QueryString["cmd"] ?? ""));
            context.Response.ContentType = "text/plain; charset=utf-8";
            context.Response.OutputStream.Write(body);
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
