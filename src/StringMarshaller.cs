/*
 * Sends a string as a 4-byte byte count followed by its UTF-8 bytes.
 */
using System.IO;
using System.Text;

namespace Ixvera.Proglibs.Ipc2
{
	public static class StringMarshaller
	{
		public static int SizeOf(string value)
		{
			// For "hé" this is 4 + 3 = 7, since é takes two UTF-8 bytes.
			return 4 + UTF8Encoding.UTF8.GetByteCount(value);
		}
		public static void Encode(BinaryWriter toSend, string value, ConnectionHandler ch)
		{
			byte[] data = UTF8Encoding.UTF8.GetBytes(value);
			toSend.Write(data.Length);
			toSend.Write(data);
		}
		public static string Decode(BinaryReader data, ConnectionHandler ch)
		{
			int length = data.ReadInt32();
			// A negative count, or one larger than what is left in a seekable stream, is rejected
			// before any bytes are read.
			if(length < 0 || (data.BaseStream.CanSeek && length > data.BaseStream.Length - data.BaseStream.Position))
			{
				throw new InvalidDataException("String length out of range: " + length);
			}
			byte[] bytes = data.ReadBytes(length);
			return UTF8Encoding.UTF8.GetString(bytes);
		}
	}
}
