/*
 * Round-trips a value through each marshaller using a MemoryStream and no ConnectionHandler, and
 * checks that StringMarshaller.Decode refuses a bad length prefix.
 */
using System;
using System.IO;
using Xunit;

namespace Ixvera.Proglibs.Ipc2.Tests
{
	public class MarshallerTests
	{
		[Fact]
		public void EachValueComesBackInTheSizeItsMarshallerGives()
		{
			RoundTrip(true, BoolMarshaller.SizeOf, BoolMarshaller.Encode, BoolMarshaller.Decode);
			RoundTrip((byte)0xa5, ByteMarshaller.SizeOf, ByteMarshaller.Encode, ByteMarshaller.Decode);
			RoundTrip(-123456789, IntMarshaller.SizeOf, IntMarshaller.Encode, IntMarshaller.Decode);
			RoundTrip(long.MinValue + 7, LongMarshaller.SizeOf, LongMarshaller.Encode, LongMarshaller.Decode);
			RoundTrip(-0.1, DoubleMarshaller.SizeOf, DoubleMarshaller.Encode, DoubleMarshaller.Decode);
			RoundTrip("é, ok", StringMarshaller.SizeOf, StringMarshaller.Encode, StringMarshaller.Decode);
		}

		[Fact]
		public void StringDecodeRefusesALengthOutOfRange()
		{
			// Only one byte follows the length. A length of -1 is negative and a length of 2 runs
			// past the data, so both must throw InvalidDataException.
			foreach(int length in new[] { -1, 2 })
			{
				var stream = new MemoryStream();
				var writer = new BinaryWriter(stream);
				writer.Write(length);
				writer.Write((byte)'a');
				stream.Position = 0;
				Assert.Throws<InvalidDataException>(() => StringMarshaller.Decode(new BinaryReader(stream), null));
			}
		}

		private static void RoundTrip<T>(T value, Func<T, int> sizeOf, Action<BinaryWriter, T, ConnectionHandler> encode, Func<BinaryReader, ConnectionHandler, T> decode)
		{
			var stream = new MemoryStream();
			encode(new BinaryWriter(stream), value, null);
			// SizeOf must equal the bytes Encode wrote, and Decode must consume exactly those
			// bytes, ending at the stream's end.
			Assert.Equal(sizeOf(value), stream.Length);
			stream.Position = 0;
			Assert.Equal(value, decode(new BinaryReader(stream), null));
			Assert.Equal(stream.Length, stream.Position);
		}
	}
}
