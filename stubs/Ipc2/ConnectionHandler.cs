// Stand-in for the maker's IPC runtime Ixvera.Proglibs.Ipc2, which can't be had:
// one TCP connection. Either side sends requests (stub id first) and serves the other's;
// a frame is the call id, whether it is a reply, the length and the bytes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Ixvera.Proglibs.Ipc2
{
    public class ConnectionHandler
    {
        internal ConnectionHandler(Socket socket, bool isServer, List<string> modules, Func<ConnectionHandler, IStub> connectStub)
        {
            socket.NoDelay = true;
            mSocket = socket;
            mStream = new NetworkStream(socket);
            mWriter = new BinaryWriter(mStream);
            IsServer = isServer;
            mModules = modules;
            mConnectStub = connectStub;
            IsConnected = true;
            new Thread(ReadLoop) { IsBackground = true }.Start();
        }

        public bool IsServer { get; }

        public bool IsConnected { get; private set; }

        public byte GetModuleId(string name)
        {
            return (byte)mModules.IndexOf(name);
        }

        public ByteStream Allocate(int size)
        {
            return new ByteStream(new MemoryStream(size));
        }

        public void Free(ByteStream stream)
        {
            // Buffers are garbage collected: nothing to hand back.
        }

        /// <summary>Sends a request; returns the reply, or null when the connection is lost.</summary>
        public ByteStream Send(ByteStream data, bool waitForReply)
        {
            var reply = new TaskCompletionSource<ByteStream>(TaskCreationOptions.RunContinuationsAsynchronously);
            int callId;
            lock (mPending)
            {
                if (!IsConnected)
                {
                    return null;
                }
                callId = ++mLastCallId;
                if (waitForReply)
                {
                    mPending[callId] = reply;
                }
            }
            Write(callId, false, data.ToArray());
            return waitForReply ? reply.Task.Result : null;
        }

        public IStub GetOrCreateStub(object key, Type type, Func<object, int, ConnectionHandler, IStub> factory)
        {
            lock (mStubs)
            {
                if (mStubsByKey.TryGetValue((key, type), out IStub stub))
                {
                    stub.IncreaseReferenceCount();
                    return stub;
                }
                stub = factory(key, ++mLastStubId, this);
                mStubs[stub.Id] = stub;
                mStubsByKey[(key, type)] = stub;
                return stub;
            }
        }

        public IStub GetStub(int id)
        {
            lock (mStubs)
            {
                return mStubs.GetValueOrDefault(id);
            }
        }

        public void DecreaseStubReferenceCount(IStub stub, int amount, Type type)
        {
            lock (mStubs)
            {
                if (stub.DecreaseReferenceCount(amount) == 0)
                {
                    mStubs.Remove(stub.Id);
                    mStubsByKey.Remove((stub.Key, type));
                }
            }
        }

        public IProxy GetOrCreateProxy(int stubId, Func<int, ConnectionHandler, IProxy> factory)
        {
            lock (mProxies)
            {
                if (mProxies.TryGetValue(stubId, out WeakReference<IProxy> known) && known.TryGetTarget(out IProxy proxy))
                {
                    proxy.IncreaseReferenceCount();
                    return proxy;
                }
                proxy = factory(stubId, this);
                mProxies[stubId] = new WeakReference<IProxy>(proxy);
                return proxy;
            }
        }

        public void RemoveProxy(int stubId)
        {
            lock (mProxies)
            {
                mProxies.Remove(stubId);
            }
        }

        internal void Close()
        {
            lock (mPending)
            {
                IsConnected = false;
                foreach (TaskCompletionSource<ByteStream> waiter in mPending.Values)
                {
                    waiter.TrySetResult(null);
                }
                mPending.Clear();
            }
            mSocket.Dispose();
        }

        private void Write(int callId, bool isReply, byte[] bytes)
        {
            try
            {
                lock (mWriter)
                {
                    mWriter.Write(callId);
                    mWriter.Write(isReply);
                    mWriter.Write(bytes.Length);
                    mWriter.Write(bytes);
                    mWriter.Flush();
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
                Close();
            }
        }

        private void ReadLoop()
        {
            var reader = new BinaryReader(mStream);
            try
            {
                while (true)
                {
                    int callId = reader.ReadInt32();
                    bool isReply = reader.ReadBoolean();
                    var data = new ByteStream(new MemoryStream(reader.ReadBytes(reader.ReadInt32())));
                    if (!isReply)
                    {
                        ThreadPool.QueueUserWorkItem(_ => Serve(callId, data));
                        continue;
                    }
                    TaskCompletionSource<ByteStream> waiter;
                    lock (mPending)
                    {
                        mPending.Remove(callId, out waiter);
                    }
                    waiter?.TrySetResult(data);
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
                Close();
            }
        }

        private void Serve(int callId, ByteStream data)
        {
            try
            {
                int stubId = data.Reader.ReadInt32();
                IStub stub = stubId == 0 ? mConnectStub(this) : GetStub(stubId);
                Write(callId, true, stub.Receive(data, this).ToArray());
            }
            catch (Exception)
            {
                // A request that can't be served leaves the connection in an unknown state.
                Close();
            }
        }

        private readonly Socket mSocket;
        private readonly NetworkStream mStream;
        private readonly BinaryWriter mWriter;
        private readonly List<string> mModules;
        private readonly Func<ConnectionHandler, IStub> mConnectStub;
        private readonly Dictionary<int, TaskCompletionSource<ByteStream>> mPending = new Dictionary<int, TaskCompletionSource<ByteStream>>();
        private readonly Dictionary<int, IStub> mStubs = new Dictionary<int, IStub>();
        private readonly Dictionary<(object, Type), IStub> mStubsByKey = new Dictionary<(object, Type), IStub>();
        private readonly Dictionary<int, WeakReference<IProxy>> mProxies = new Dictionary<int, WeakReference<IProxy>>();
        private int mLastCallId;
        private int mLastStubId;
    }
}
