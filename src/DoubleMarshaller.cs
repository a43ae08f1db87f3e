/*
 * Writes and reads a double as 8 bytes through BinaryWriter and BinaryReader, matching the fixed
 * SizeOf.
 */
using System.IO;

namespace Ixvera.Proglibs.Ipc2
{
	public static class DoubleMarshaller
	{
		public static int SizeOf(double value)
		{
			return 8;
		}
		public static void Encode(BinaryWriter toSend, double value, ConnectionHandler ch)
		{
			toSend.Write(value);
		}
		public static double Decode(BinaryReader data, ConnectionHandler ch)
		{
			return data.ReadDouble();
		}
	}
}
