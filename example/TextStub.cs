using System;
using System.Threading.Tasks;

namespace Ixvera.Proglibs.Ipc2.Example
{
	/// <summary>
	/// The root stub of the "Text" interface: method 0 answers a string reversed; method 1 answers
	/// the string's character count later, through the caller's AsyncStub.
	/// </summary>
	public class TextStub : IStub
	{
		private int mReferenceCount = 1;
		public int Id { get; private set; }
		public object Key { get; private set; }

		public TextStub(object key, int id)
		{
			Key = key;
			Id = id;
		}

		public static IStub Create(object key, int id, ConnectionHandler ch)
		{
			return new TextStub(key, id);
		}

		public ByteStream Receive(ByteStream data, ConnectionHandler ch)
		{
			// The module id is skipped; the method id picks the method.
			ByteMarshaller.Decode(data.Reader, ch);
			int methodId = IntMarshaller.Decode(data.Reader, ch);
			string text = StringMarshaller.Decode(data.Reader, ch);
			if(methodId == 0)
			{
				char[] chars = text.ToCharArray();
				Array.Reverse(chars);
				string reversed = new string(chars);
				ByteStream reply = ch.Allocate(StringMarshaller.SizeOf(reversed));
				StringMarshaller.Encode(reply.Writer, reversed, ch);
				return reply;
			}
			AsyncProxy count = AsyncMarshaller.Decode(data, ch);
			count.SetFuture(Task.Run(() => text.Length), (stubId, length) =>
			{
				ByteStream call = ch.Allocate(IntMarshaller.SizeOf(stubId) + IntMarshaller.SizeOf(length));
				IntMarshaller.Encode(call.Writer, stubId, ch);
				IntMarshaller.Encode(call.Writer, length, ch);
				return call;
			});
			return ch.Allocate(0);
		}

		public void IncreaseReferenceCount()
		{
			lock(this)
			{
				mReferenceCount++;
			}
		}

		public int DecreaseReferenceCount(int amount)
		{
			lock(this)
			{
				mReferenceCount -= amount;
				return mReferenceCount;
			}
		}

		public bool LogCall(int methodId)
		{
			return methodId == 0;
		}
	}
}
