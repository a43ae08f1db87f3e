/*
 * Writes and reads a bool as one byte through BinaryWriter and BinaryReader, matching the fixed
 * SizeOf.
 */
using System.IO;

namespace Ixvera.Proglibs.Ipc2
{	
	public static class BoolMarshaller
	{
		public static int SizeOf(bool value)
		{
			return 1;
		}
		public static void Encode(BinaryWriter toSend, bool value, ConnectionHandler ch)
		{
			toSend.Write(value);
		}
		public static bool Decode(BinaryReader data, ConnectionHandler ch)
		{
			return data.ReadBoolean();
		}
	}
}
