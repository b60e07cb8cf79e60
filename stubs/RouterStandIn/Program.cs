// A stand-in for the router, a device: serves its command page on http://127.0.0.1:PORT/ until it is
// stopped. The port is the only argument.
using cymeDex.Router.StandIn;

using var router = new RouterStandIn(int.Parse(args[0]));
Console.WriteLine("Router stand-in listening on " + router.Address);
Thread.Sleep(Timeout.Infinite);
