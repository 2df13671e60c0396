// Stand-in for the maker's DMMI interface module Ixvera.IFace.Dmmi, which can't be had:
// the proxies and the stub of its references, which only count and release them.
using System;
using Ixvera.Proglibs.Dus;
using Ixvera.Proglibs.Ipc2;

namespace Ixvera.IFace.Dmmi
{
    internal class ReferenceProxy : IProxy
    {
        internal ReferenceProxy(int stubId, ConnectionHandler connectionHandler)
        {
            StubId = stubId;
            mConnectionHandler = connectionHandler;
            mModuleId = connectionHandler.GetModuleId("dmmi");
        }

        ~ReferenceProxy()
        {
            try
            {
                if (!mDisposed)
                {
                    ReleaseReferences();
                }
            }
            catch (Exception)
            {
                // Destructors should not throw exceptions
            }
        }

        public int StubId { get; }

        public void IncreaseReferenceCount()
        {
            lock (this)
            {
                mReferenceCount += 1;
            }
        }

        public void ReleaseReferences()
        {
            mDisposed = true;
            if (mConnectionHandler.IsConnected)
            {
                ByteStream data = mConnectionHandler.Allocate(3 * IntMarshaller.Size<int>() + ByteMarshaller.Size<byte>());
                IntMarshaller.Encode(data.Writer, StubId, mConnectionHandler);
                ByteMarshaller.Encode(data.Writer, mModuleId, mConnectionHandler);
                IntMarshaller.Encode(data.Writer, ReferenceStub.REMOVE_REF, mConnectionHandler);
                IntMarshaller.Encode(data.Writer, mReferenceCount, mConnectionHandler);
                mConnectionHandler.Free(mConnectionHandler.Send(data, true));
            }
            mConnectionHandler.RemoveProxy(StubId);
        }

        private bool mDisposed;
        private readonly ConnectionHandler mConnectionHandler;
        private readonly byte mModuleId;
        private int mReferenceCount = 1;
    }

    internal class PrinterStatusServerProxy : ReferenceProxy, IPrinterStatusServer
    {
        internal PrinterStatusServerProxy(int stubId, ConnectionHandler connectionHandler) : base(stubId, connectionHandler)
        {
        }
    }

    internal class PrinterStatusClientProxy : ReferenceProxy, IPrinterStatusClient
    {
        internal PrinterStatusClientProxy(int stubId, ConnectionHandler connectionHandler) : base(stubId, connectionHandler)
        {
        }
    }

    internal class ReferenceStub : IStub
    {
        internal const int REMOVE_REF = 0;

        internal ReferenceStub(object key, int id, ConnectionHandler ch, Type type)
        {
            Key = key;
            Id = id;
            mConnection = ch;
            mType = type;
        }

        public int Id { get; }

        public object Key { get; }

        public ByteStream Receive(ByteStream data, ConnectionHandler ch)
        {
            ByteMarshaller.Decode<byte>(data.Reader, ch);
            int methodId = IntMarshaller.Decode<int>(data.Reader, ch);
            Dus.Assert(methodId == REMOVE_REF, "Unsupported method: " + methodId);
            mConnection.DecreaseStubReferenceCount(this, IntMarshaller.Decode<int>(data.Reader, ch), mType);
            ch.Free(data);
            return ch.Allocate(0);
        }

        public void IncreaseReferenceCount()
        {
            mReferenceCount++;
        }

        public int DecreaseReferenceCount(int amount)
        {
            mReferenceCount -= amount;
            Dus.Assert(mReferenceCount >= 0, "Negative reference count");
            return mReferenceCount;
        }

        private readonly ConnectionHandler mConnection;
        private readonly Type mType;
        private int mReferenceCount = 1;
    }
}
