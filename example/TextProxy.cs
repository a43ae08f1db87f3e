/*
 * Client side of the "Text" interface. Reverse and Count each go through Call, which puts the stub
 * id, module id and method id ahead of the encoded arguments, sends the buffer through the
 * ConnectionHandler and throws IOException on a null reply. Reverse decodes its answer from the
 * reply. Count reads nothing from its reply; its result arrives later through an AsyncStub, whose
 * task it returns.
 */
using System;
using System.IO;
using System.Threading.Tasks;

namespace Ixvera.Proglibs.Ipc2.Example
{
	/// <summary>
	/// The client's proxy of the "Text" interface's root stub.
	/// </summary>
	public class TextProxy : IProxy
	{
		public int StubId { get; private set; }
		public ConnectionHandler ConnectionHandler { get; private set; }

		public TextProxy(int stubId, ConnectionHandler ch)
		{
			StubId = stubId;
			ConnectionHandler = ch;
		}

		public string Reverse(string text)
		{
			ByteStream reply = Call(0, StringMarshaller.SizeOf(text), call => StringMarshaller.Encode(call.Writer, text, ConnectionHandler));
			string reversed = StringMarshaller.Decode(reply.Reader, ConnectionHandler);
			ConnectionHandler.Free(reply);
			return reversed;
		}

		public Task<int> Count(string text)
		{
			// The AsyncStub decodes the int that arrives later. This call's reply is freed unread,
			// so the caller must wait on count.Task for the result.
			var count = new AsyncStub<int>(ConnectionHandler, data => IntMarshaller.Decode(data.Reader, ConnectionHandler));
			ConnectionHandler.Free(Call(1, StringMarshaller.SizeOf(text) + AsyncMarshaller.SizeOf(count), call =>
			{
				StringMarshaller.Encode(call.Writer, text, ConnectionHandler);
				AsyncMarshaller.Encode(call, count, ConnectionHandler);
			}));
			return count.Task;
		}

		/// <summary>
		/// Sends [stub id][module id][method id][arguments] and returns the reply; throws when the
		/// connection is down.
		/// </summary>
		private ByteStream Call(int methodId, int argumentsSize, Action<ByteStream> encodeArguments)
		{
			byte moduleId = ConnectionHandler.GetModuleId("Text");
			// The size is the sum of the marshallers' sizes. For Reverse("ab") it is 4 + 1 + 4 +
			// (4 + 2) = 15 bytes, the 30 hex digits of call 0 in the server's log.
			ByteStream call = ConnectionHandler.Allocate(IntMarshaller.SizeOf(StubId) + ByteMarshaller.SizeOf(moduleId) + IntMarshaller.SizeOf(methodId) + argumentsSize);
			IntMarshaller.Encode(call.Writer, StubId, ConnectionHandler);
			ByteMarshaller.Encode(call.Writer, moduleId, ConnectionHandler);
			IntMarshaller.Encode(call.Writer, methodId, ConnectionHandler);
			encodeArguments(call);
			ByteStream reply = ConnectionHandler.Send(call, true);
			// The call buffer is freed before the null check, so it is released when the call
			// fails too.
			ConnectionHandler.Free(call);
			if(reply == null)
			{
				throw new IOException("The call failed: the connection is down or nothing serves the interface.");
			}
			return reply;
		}

		public void IncreaseReferenceCount()
		{
		}

		public void ReleaseReferences()
		{
			ConnectionHandler.RemoveProxy(StubId);
		}
	}
}
