/*
 * Wraps a fixed block of unmanaged memory as a stream with a reader and a writer that share one
 * position, so marshallers can fill or parse messages in place.
 */
using System;
using System.IO;

namespace Ixvera.Proglibs.Ipc2
{
	public class ByteStream
	{
		private Stream		mMemoryStream;
		private BinaryReader    mReader;
		private BinaryWriter    mWriter;
		private IntPtr          mAddress = IntPtr.Zero;

		internal unsafe ByteStream(IntPtr address, int size)
		{
			mAddress = address;
			// Length and capacity both equal size, so the stream cannot grow past the block it
			// wraps.
			mMemoryStream = new UnmanagedMemoryStream((byte*)mAddress, size, size, FileAccess.ReadWrite);
			mMemoryStream.Position = 0;
			mReader = new BinaryReader(mMemoryStream);
			mWriter = new BinaryWriter(mMemoryStream);
		}
		public IntPtr	Address { get { return mAddress; } }
		public Stream	BaseStream { get { return mMemoryStream; } }
		public BinaryReader Reader { get { return mReader; } }
		public BinaryWriter Writer { get { return mWriter; } }
		public int Size { get { return (int)mMemoryStream.Length; } }
	}
}
