/*
 * Runs a real PrinterStatusBrokerConnector server inside the test process and connects to it over
 * TCP. The tests check registration, which remote references come back as proxies and which come
 * back as the same object, how server stubs are released, and the errors for a lost connection,
 * another version and an unknown method. xUnit makes a new ConnectorTests for each test, so each
 * test gets its own Broker, and Dispose unregisters the server after every test. Brokers swaps in
 * a RecordingBroker so tests can see each proxy and stub made and the server's ConnectionHandler;
 * OtherVersionBroker also answers requests itself.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Ixvera.IFace.Dmmi;
using Ixvera.IFace.Dmmiprinterstatus;
using Ixvera.Proglibs.Ipc2;
using Xunit;
using IInterfaceBrokers = Ixvera.IFace.Dmmiprinterstatus.IInterfaceBrokers;
using InterfaceBroker = Ixvera.IFace.Dmmiprinterstatus.InterfaceBroker;

// PrinterStatusBrokerConnector holds one server per process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ConnectorTests : IDisposable
{
    private readonly Broker mBroker = new Broker();

    /// <summary>
    /// This runs even after a test that failed before its own UnregisterServer, so the next test
    /// can register on the port again.
    /// </summary>
    public void Dispose() => PrinterStatusBrokerConnector.UnregisterServer();

    [Fact]
    public void RegistersConnectsDisconnectsAndUnregisters()
    {
        // The first round listens on loopback only; the second passes true to allow remote clients
        // and names the host explicitly.
        PrinterStatusBrokerConnector.RegisterServer(mBroker);
        PrinterStatusBrokerConnector.Disconnect(PrinterStatusBrokerConnector.Connect());
        PrinterStatusBrokerConnector.UnregisterServer();

        PrinterStatusBrokerConnector.RegisterServer(mBroker, true);
        PrinterStatusBrokerConnector.Disconnect(PrinterStatusBrokerConnector.Connect("localhost"));
        PrinterStatusBrokerConnector.UnregisterServer();

        // Once the server is unregistered, nothing listens on the port, so the connect attempt
        // itself fails with a socket error rather than a later call failing.
        Assert.ThrowsAny<SocketException>(() => PrinterStatusBrokerConnector.Connect());
    }

    [Fact]
    public void GetHandsBackTheServersPrinterStatusServerAsOneProxy()
    {
        PrinterStatusBrokerConnector.RegisterServer(mBroker);
        IPrinterStatusBroker client = PrinterStatusBrokerConnector.Connect();

        IPrinterStatusServer first = client.Get();

        Assert.IsAssignableFrom<IProxy>(first);
        // The server's GetOrCreateStub finds the stub it already made for the same StatusServer
        // object and type, so the second reply carries the same stub id, and the client's
        // GetOrCreateProxy returns the proxy still alive for that id.
        Assert.Same(first, client.Get());
        // A count of 2 shows that both calls reached the server and that neither was answered from
        // a client-side cache.
        Assert.Equal(2, mBroker.Gets);
    }

    [Fact]
    public void SubscribeHandsTheServerOneReferencePerClientObject()
    {
        PrinterStatusBrokerConnector.RegisterServer(mBroker);
        IPrinterStatusBroker client = PrinterStatusBrokerConnector.Connect();
        var first = new StatusClient();

        // The client side keys stubs by object and type, so subscribing first twice sends one stub
        // id twice, while the second object gets a new id; on the server, the ids map to one
        // shared proxy and one separate proxy.
        client.Subscribe("first", first);
        client.Subscribe("second", new StatusClient());
        client.Subscribe("first again", first);

        Assert.Equal(new[] { "first", "second", "first again" }, mBroker.Subscribers.ConvertAll(s => s.Name));
        Assert.IsAssignableFrom<IProxy>(mBroker.Subscribers[0].Client);
        Assert.NotSame(mBroker.Subscribers[0].Client, mBroker.Subscribers[1].Client);
        Assert.Same(mBroker.Subscribers[0].Client, mBroker.Subscribers[2].Client);
    }

    [Fact]
    public void CustomBrokersMakeTheStubAndTheProxy()
    {
        var server = new Brokers();
        var client = new Brokers();
        PrinterStatusBrokerConnector.RegisterServerUsingBrokers(mBroker, server);

        IPrinterStatusBroker proxy = PrinterStatusBrokerConnector.ConnectUsingBrokers(client);

        // Connect makes its proxy through the client's broker, and no other proxy of that kind is
        // made, so the list holds exactly the returned object.
        Assert.Same(proxy, Assert.Single(client.Recorder.Proxies));
        // Id 0 is what Connector passes when it builds the connect stub; id 1 is the first
        // increment of mLastStubId on the new connection.
        Assert.Equal(new[] { 0, 1 }, server.Recorder.Stubs.ConvertAll(s => s.Id)); // the CONNECT call's, then the instance's
    }

    [Fact]
    public void ReleasedOrCollectedProxyRemovesTheServersStub()
    {
        var server = new Brokers();
        PrinterStatusBrokerConnector.RegisterServerUsingBrokers(mBroker, server);

        var proxy = (IProxy)PrinterStatusBrokerConnector.Connect();
        Assert.Same(server.Recorder.Stubs[1], server.Recorder.Connection.GetStub(proxy.StubId));
        proxy.ReleaseReferences();
        // The server's stub table is queried directly, so the check fails if the release has not
        // reached the server by the time ReleaseReferences returns.
        Assert.Null(server.Recorder.Connection.GetStub(proxy.StubId));

        // Each Connect opens a new connection, and RecordingBroker.Connection is overwritten
        // whenever a stub is made, so the check below looks at this second connection and not the
        // first.
        int stubId = ConnectAndDrop();
        GC.Collect();
        // WaitForPendingFinalizers makes any finalizer of the dropped proxy finish before the
        // assertion runs.
        GC.WaitForPendingFinalizers();
        Assert.Null(server.Recorder.Connection.GetStub(stubId));
    }

    /// <summary>
    /// Without inlining, the proxy lives only in this method's frame, so once it returns nothing in
    /// the test holds it and GC.Collect can reclaim it.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static int ConnectAndDrop() => ((IProxy)PrinterStatusBrokerConnector.Connect()).StubId;

    [Fact]
    public void CallAfterTheConnectionIsLostFails()
    {
        PrinterStatusBrokerConnector.RegisterServer(mBroker);
        IPrinterStatusBroker client = PrinterStatusBrokerConnector.Connect();
        // In the stub runtime, the closed socket ends the client's read loop with an end-of-stream
        // IOException, which marks the connection closed; Send then gives null instead of a reply,
        // whether the call starts before or after that point.
        PrinterStatusBrokerConnector.UnregisterServer();

        var error = Assert.Throws<InvalidOperationException>(() => client.Get());
        Assert.Contains("connection was lost", error.Message);
    }

    [Fact]
    public void ServerOfAnotherVersionIsRefused()
    {
        // The init accessor lets the server use OtherVersionBroker in place of the default
        // recorder, so its Receive answers the connect request.
        PrinterStatusBrokerConnector.RegisterServerUsingBrokers(mBroker, new Brokers { Recorder = new OtherVersionBroker() });

        var error = Assert.Throws<InvalidOperationException>(() => PrinterStatusBrokerConnector.Connect());
        Assert.Equal("Server version differs from client version (0.9.0 != 1.0.0)", error.Message);
    }

    [Fact]
    public void UnsupportedMethodIsFatal()
    {
        var server = new Brokers();
        PrinterStatusBrokerConnector.RegisterServerUsingBrokers(mBroker, server);
        PrinterStatusBrokerConnector.Connect();
        ConnectionHandler ch = server.Recorder.Connection;
        // The body holds a module byte and a method id, as a stub sees them after the stub id has
        // been read: 1 + 4 = 5 bytes.
        ByteStream data = ch.Allocate(5);
        data.Writer.Write((byte)0);
        data.Writer.Write(99);
        // Reader and Writer share one MemoryStream, and writing left the position at the end, so
        // it is rewound before Receive reads.
        data.Reader.BaseStream.Position = 0;

        var error = Assert.Throws<InvalidOperationException>(() => server.Recorder.Stubs[1].Receive(data, ch));
        Assert.Equal("Unsupported method: 99", error.Message);
    }
}

/// <summary>
/// Records each Get call and each subscription in the order they arrive, keeping the proxies
/// received so tests can compare their identity.
/// </summary>
public class Broker : IPrinterStatusBroker
{
    public readonly IPrinterStatusServer Status = new StatusServer();
    public readonly List<(string Name, IPrinterStatusClient Client)> Subscribers = new List<(string, IPrinterStatusClient)>();
    public int Gets;

    public IPrinterStatusServer Get()
    {
        Gets++;
        return Status;
    }

    public void Subscribe(string clientName, IPrinterStatusClient client) => Subscribers.Add((clientName, client));
}

public class StatusServer : IPrinterStatusServer
{
}

public class StatusClient : IPrinterStatusClient
{
}

/// <summary>
/// Dmmi is the broker defined under Ixvera.IFace.Dmmi, while Dmmiprinterstatus reads Recorder on
/// every access, so whatever recorder is set at creation is the one used.
/// </summary>
public class Brokers : IInterfaceBrokers
{
    public RecordingBroker Recorder { get; init; } = new RecordingBroker();

    public Ixvera.IFace.Dmmi.InterfaceBroker Dmmi { get; } = new Ixvera.IFace.Dmmi.InterfaceBroker();

    public InterfaceBroker Dmmiprinterstatus => Recorder;
}

/// <summary>
/// Each override delegates to the base factory and keeps the result; Proxies[^1] and Stubs[^1]
/// return the item just added.
/// </summary>
public class RecordingBroker : InterfaceBroker
{
    public readonly List<IProxy> Proxies = new List<IProxy>();
    public readonly List<IStub> Stubs = new List<IStub>();
    public ConnectionHandler Connection;

    public override IProxy MakePrinterStatusBrokerProxy(int id, ConnectionHandler ch, IInterfaceBrokers brokers)
    {
        Proxies.Add(base.MakePrinterStatusBrokerProxy(id, ch, brokers));
        return Proxies[^1];
    }

    public override IStub MakePrinterStatusBrokerStub(object key, int id, ConnectionHandler ch, IInterfaceBrokers brokers, IPrinterStatusBroker instance)
    {
        // Connection is overwritten by every stub made, so it names the connection of the latest
        // stub.
        Connection = ch;
        Stubs.Add(base.MakePrinterStatusBrokerStub(key, id, ch, brokers, instance));
        return Stubs[^1];
    }
}

// Answers the CONNECT call as a server of version 0.9.0 would.
public class OtherVersionBroker : RecordingBroker, IStub
{
    public int Id => 0;

    public object Key => null;

    /// <summary>
    /// The same object serves as the stub for every request on the connection, always with id 0 and
    /// a null key.
    /// </summary>
    public override IStub MakePrinterStatusBrokerStub(object key, int id, ConnectionHandler ch, IInterfaceBrokers brokers, IPrinterStatusBroker instance) => this;

    /// <summary>
    /// The request bytes are ignored; the reply is an int followed by the version as a
    /// length-prefixed UTF-8 string.
    /// </summary>
    public ByteStream Receive(ByteStream data, ConnectionHandler ch)
    {
        ByteStream result = ch.Allocate(0);
        result.Writer.Write(1);
        StringMarshaller.Encode(result.Writer, "0.9.0", ch);
        return result;
    }

    public void IncreaseReferenceCount()
    {
    }

    /// <summary>
    /// Reference counting is a no-op here: increases are dropped, and every decrease reports 0.
    /// </summary>
    public int DecreaseReferenceCount(int amount) => 0;
}
