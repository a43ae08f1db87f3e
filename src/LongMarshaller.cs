/*
 * Writes and reads a long as 8 bytes through BinaryWriter and BinaryReader, matching the fixed
 * SizeOf.
 */
using System.IO;

namespace Ixvera.Proglibs.Ipc2
{
	public static class LongMarshaller
	{
		public static int SizeOf(long value)
		{
			return 8;
		}
		public static void Encode(BinaryWriter toSend, long value, ConnectionHandler ch)
		{
			toSend.Write(value);
		}
		public static long Decode(BinaryReader data, ConnectionHandler ch)
		{
			return data.ReadInt64();
		}
	}
}
