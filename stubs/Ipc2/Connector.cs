// Stand-in for the maker's IPC runtime Ixvera.Proglibs.Ipc2, which can't be had:
// registers a server on a TCP port and connects clients to it, with no discovery service.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Ixvera.Proglibs.Ipc2
{
    public class Connector
    {
        public const int DefaultPort = 47310;

        /// <summary>The port servers listen on and clients connect to: IPC2_PORT, else DefaultPort.</summary>
        public static int Port => int.TryParse(Environment.GetEnvironmentVariable("IPC2_PORT"), out int port) ? port : DefaultPort;

        public string ProtocolChksum { get; private set; }

        public void SetProtocolChksum(string chksum)
        {
            ProtocolChksum = chksum;
        }

        public void RegisterServerImpl(string moduleName, bool allowRemote, Type type, object instance,
                                       Func<object, int, ConnectionHandler, IStub> stubFactory, List<string> modules)
        {
            var listener = new TcpListener(allowRemote ? IPAddress.Any : IPAddress.Loopback, Port);
            listener.Start();
            mListener = listener;
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        Socket socket = listener.AcceptSocket();
                        lock (mConnections)
                        {
                            mConnections.RemoveAll(c => !c.IsConnected);
                            mConnections.Add(new ConnectionHandler(socket, true, modules, ch => stubFactory(instance, 0, ch)));
                        }
                    }
                }
                catch (Exception e) when (e is SocketException || e is ObjectDisposedException || e is InvalidOperationException)
                {
                    // The listener was stopped, possibly before this thread first accepted.
                }
            }) { IsBackground = true }.Start();
        }

        public void UnregisterServerImpl()
        {
            mListener?.Stop();
            mListener = null;
            lock (mConnections)
            {
                mConnections.ForEach(c => c.Close());
                mConnections.Clear();
            }
        }

        public ConnectionHandler ConnectImpl(string moduleName, string host, List<string> modules)
        {
            var client = new TcpClient();
            client.Connect(host ?? "localhost", Port);
            return new ConnectionHandler(client.Client, false, modules, null);
        }

        public void DisconnectImpl(ConnectionHandler handler)
        {
            handler.Close();
        }

        private TcpListener mListener;
        private readonly List<ConnectionHandler> mConnections = new List<ConnectionHandler>();
    }
}
