// Stand-in for the maker's IPC runtime Ixvera.Proglibs.Ipc2, which can't be had:
// the client side of a remote object and the server side that serves it.
namespace Ixvera.Proglibs.Ipc2
{
    public interface IProxy
    {
        int StubId { get; }

        void IncreaseReferenceCount();

        /// <summary>Tells the stub that this proxy's references are gone.</summary>
        void ReleaseReferences();
    }

    public interface IStub
    {
        int Id { get; }

        object Key { get; }

        ByteStream Receive(ByteStream data, ConnectionHandler ch);

        void IncreaseReferenceCount();

        int DecreaseReferenceCount(int amount);
    }
}
