// A DMMIPRINTERSTATUS server and a client of it:
//   server [--remote]
//   client [--host HOST] NAME...
using System;
using System.Linq;
using System.Threading;
using Ixvera.IFace.Dmmi;
using Ixvera.IFace.Dmmiprinterstatus;
using Ixvera.Proglibs.Ipc2;

// With no arguments, FirstOrDefault gives null, so neither branch matches and the run ends at the
// usage message with exit code 2.
if (args.FirstOrDefault() == "server")
{
    PrinterStatusBrokerConnector.RegisterServer(new Broker(), args.Contains("--remote"));
    Console.WriteLine($"listening on port {PrinterStatusBrokerConnector.Port}; Ctrl-C stops");
    var stop = new ManualResetEventSlim();
    // Setting Cancel keeps Ctrl-C from ending the process, so Wait returns and the server is
    // unregistered before exit.
    Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
    stop.Wait();
    PrinterStatusBrokerConnector.UnregisterServer();
    return 0;
}
if (args.FirstOrDefault() == "client")
{
    try
    {
        var names = args.Skip(1).ToList();
        // "--host" may appear anywhere among the names; it and the value after it are removed, so
        // "client a --host h b" leaves host h and names a, b. When "--host" comes last, the index
        // lookup throws and the catch below reports it.
        int hostAt = names.IndexOf("--host");
        string host = null;
        if (hostAt >= 0)
        {
            host = names[hostAt + 1];
            names.RemoveRange(hostAt, 2);
        }
        IPrinterStatusBroker broker = host == null ? PrinterStatusBrokerConnector.Connect() : PrinterStatusBrokerConnector.Connect(host);
        IPrinterStatusServer status = broker.Get();
        Console.WriteLine($"got printer status server, stub id {((IProxy)status).StubId}");
        foreach (string name in names)
        {
            // Each name subscribes a new client object.
            broker.Subscribe(name, new StatusClient());
        }
        PrinterStatusBrokerConnector.Disconnect(broker);
        return 0;
    }
    catch (Exception e)
    {
        // Any failure, such as a refused connection or a bad --host, ends with its message on
        // stderr and exit code 1.
        Console.Error.WriteLine(e.Message);
        return 1;
    }
}
Console.Error.WriteLine("usage: server [--remote] | client [--host HOST] NAME...");
return 2;

/// <summary>
/// Get hands out one StatusServer for the broker's lifetime, and Subscribe only prints the name,
/// keeping no client reference.
/// </summary>
class Broker : IPrinterStatusBroker
{
    private readonly IPrinterStatusServer mStatus = new StatusServer();

    public IPrinterStatusServer Get() => mStatus;

    public void Subscribe(string clientName, IPrinterStatusClient client) => Console.WriteLine($"subscribed: {clientName}");
}

class StatusServer : IPrinterStatusServer
{
}

class StatusClient : IPrinterStatusClient
{
}
