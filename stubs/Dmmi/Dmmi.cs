// Stand-in for the maker's DMMI interface module Ixvera.IFace.Dmmi, which can't be had:
// the printer status server and client references that DMMIPRINTERSTATUS passes, with no
// members of their own. The owner's side makes a stub for its object, the other side a proxy.
using System.IO;
using Ixvera.Proglibs.Ipc2;

namespace Ixvera.IFace.Dmmi
{
    public interface IPrinterStatusServer
    {
    }

    public interface IPrinterStatusClient
    {
    }

    public interface IInterfaceBrokers
    {
        InterfaceBroker Dmmi { get; }
    }

    public class InterfaceBroker
    {
        public virtual IProxy MakePrinterStatusServerProxy(int id, ConnectionHandler ch, IInterfaceBrokers brokers)
        {
            return new PrinterStatusServerProxy(id, ch);
        }

        public virtual IStub MakePrinterStatusServerStub(object key, int id, ConnectionHandler ch, IInterfaceBrokers brokers,
                                                         IPrinterStatusServer instance)
        {
            return new ReferenceStub(key, id, ch, typeof(IPrinterStatusServer));
        }

        public virtual IProxy MakePrinterStatusClientProxy(int id, ConnectionHandler ch, IInterfaceBrokers brokers)
        {
            return new PrinterStatusClientProxy(id, ch);
        }

        public virtual IStub MakePrinterStatusClientStub(object key, int id, ConnectionHandler ch, IInterfaceBrokers brokers,
                                                         IPrinterStatusClient instance)
        {
            return new ReferenceStub(key, id, ch, typeof(IPrinterStatusClient));
        }
    }

    public static class PrinterStatusServerMarshaller
    {
        public static int SizeOf(IPrinterStatusServer value)
        {
            return IntMarshaller.Size<int>();
        }

        public static void Encode(BinaryWriter toSend, IPrinterStatusServer value, ConnectionHandler ch, IInterfaceBrokers brokers)
        {
            toSend.Write(ch.GetOrCreateStub(value, typeof(IPrinterStatusServer),
                                            (key, id, handler) => brokers.Dmmi.MakePrinterStatusServerStub(key, id, handler, brokers, value)).Id);
        }

        public static IPrinterStatusServer Decode(BinaryReader data, ConnectionHandler ch, IInterfaceBrokers brokers)
        {
            return ch.GetOrCreateProxy(data.ReadInt32(),
                                       (stubId, handler) => brokers.Dmmi.MakePrinterStatusServerProxy(stubId, handler, brokers)) as IPrinterStatusServer;
        }
    }

    public static class PrinterStatusClientMarshaller
    {
        public static int SizeOf(IPrinterStatusClient value)
        {
            return IntMarshaller.Size<int>();
        }

        public static void Encode(BinaryWriter toSend, IPrinterStatusClient value, ConnectionHandler ch, IInterfaceBrokers brokers)
        {
            toSend.Write(ch.GetOrCreateStub(value, typeof(IPrinterStatusClient),
                                            (key, id, handler) => brokers.Dmmi.MakePrinterStatusClientStub(key, id, handler, brokers, value)).Id);
        }

        public static IPrinterStatusClient Decode(BinaryReader data, ConnectionHandler ch, IInterfaceBrokers brokers)
        {
            return ch.GetOrCreateProxy(data.ReadInt32(),
                                       (stubId, handler) => brokers.Dmmi.MakePrinterStatusClientProxy(stubId, handler, brokers)) as IPrinterStatusClient;
        }
    }
}
