/*
 * Writes and reads an int as 4 bytes through BinaryWriter and BinaryReader, matching the fixed
 * SizeOf.
 */
using System.IO;

namespace Ixvera.Proglibs.Ipc2
{
	public static class IntMarshaller
	{
		public static int SizeOf(int value)
		{
			return 4;
		}
		public static void Encode(BinaryWriter toSend, int value, ConnectionHandler ch)
		{
			toSend.Write(value);
		}
		public static int Decode(BinaryReader data, ConnectionHandler ch)
		{
			return data.ReadInt32();
		}
	}
}
