/*
 * Client side of a one-shot asynchronous result: the stub waits for a single reply, turns it into
 * the task's value with the demarshaller, and then leaves the connection's stub tables.
 */
using System;
using System.Threading.Tasks;

namespace Ixvera.Proglibs.Ipc2
{
	public class AsyncStub<T> : IStub
	{
		TaskCompletionSource<T> tcs;
		private ConnectionHandler ConnectionHandler { get; set; }
		public Func<ByteStream,T> Demarshaller { private get; set; }
		public Task<T> Task { get { return tcs.Task; } }
		public int Id { get; set; }
		public object Key { get; }

		public AsyncStub(ConnectionHandler ch, Func<ByteStream, T> demarshaller)
		{
			ConnectionHandler = ch;
			Demarshaller = demarshaller;
			tcs = new TaskCompletionSource<T>();
			Key = this;
		}
		public ByteStream Receive(ByteStream data, ConnectionHandler ch)
		{
			tcs.SetResult(Demarshaller(data));
			// DecreaseReferenceCount always returns 0, so the stub is removed right after this
			// first reply.
			ConnectionHandler.DecreaseStubReferenceCount(this, 1, this.GetType());
			return ConnectionHandler.Allocate(0);
		}

		public void IncreaseReferenceCount()
		{
		}
		
		public int DecreaseReferenceCount(int amount)
		{
			return 0;
		}

		public bool LogCall(int methodId)
		{
			return true;
		}
	}
}
