/*
 * Writes and reads a single byte unchanged, so SizeOf reports 1 whatever the value.
 */
using System.IO;

namespace Ixvera.Proglibs.Ipc2
{	
	public static class ByteMarshaller
	{
		public static int SizeOf(byte value)
		{
			return 1;
		}
		public static void Encode(BinaryWriter toSend, byte value, ConnectionHandler ch)
		{
			toSend.Write(value);
		}
		public static byte Decode(BinaryReader data, ConnectionHandler ch)
		{
			return data.ReadByte();
		}
	}
}
