// Stand-in for the maker's IPC runtime Ixvera.Proglibs.Ipc2, which can't be had:
// the marshallers of plain values. T is the caller's type, the class names the wire type.
using System;
using System.IO;
using System.Text;

namespace Ixvera.Proglibs.Ipc2
{
    public static class IntMarshaller
    {
        public static int Size<T>() => sizeof(int);

        public static void Encode<T>(BinaryWriter toSend, T value, ConnectionHandler ch) => toSend.Write(Convert.ToInt32(value));

        public static T Decode<T>(BinaryReader data, ConnectionHandler ch) => (T)Convert.ChangeType(data.ReadInt32(), typeof(T));
    }

    public static class ByteMarshaller
    {
        public static int Size<T>() => sizeof(byte);

        public static void Encode<T>(BinaryWriter toSend, T value, ConnectionHandler ch) => toSend.Write(Convert.ToByte(value));

        public static T Decode<T>(BinaryReader data, ConnectionHandler ch) => (T)Convert.ChangeType(data.ReadByte(), typeof(T));
    }

    public static class StringMarshaller
    {
        public static int SizeOf(string value) => sizeof(int) + Encoding.UTF8.GetByteCount(value);

        public static void Encode(BinaryWriter toSend, string value, ConnectionHandler ch)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(value);
            toSend.Write(bytes.Length);
            toSend.Write(bytes);
        }

        public static string Decode(BinaryReader data, ConnectionHandler ch) => Encoding.UTF8.GetString(data.ReadBytes(data.ReadInt32()));
    }
}
