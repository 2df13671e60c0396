// Stand-in for the maker's IPC runtime Ixvera.Proglibs.Ipc2, which can't be had:
// a message buffer with a writer and a reader over the same bytes.
using System.IO;

namespace Ixvera.Proglibs.Ipc2
{
    public class ByteStream
    {
        internal ByteStream(MemoryStream buffer)
        {
            mBuffer = buffer;
            Writer = new BinaryWriter(buffer);
            Reader = new BinaryReader(buffer);
        }

        public BinaryWriter Writer { get; }

        public BinaryReader Reader { get; }

        internal byte[] ToArray()
        {
            return mBuffer.ToArray();
        }

        private readonly MemoryStream mBuffer;
    }
}
