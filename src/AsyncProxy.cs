using System;
using System.Threading.Tasks;

namespace Ixvera.Proglibs.Ipc2
{
	public class AsyncProxy : IProxy
	{
		public int StubId { get; private set; }
		ConnectionHandler ConnectionHandler { get; set; }
		public AsyncProxy(int id, ConnectionHandler ch)
		{
			StubId = id;
			ConnectionHandler = ch;
		}

		/// <summary>
		/// Once the task ends, sends the marshalled reply to the stub and drops this proxy from the
		/// handler.
		/// </summary>
		public void SetFuture(Task future, Func<int, ByteStream> marshaller)
		{
			future.ContinueWith((task) =>
			{
				var stream = marshaller(StubId);
				ConnectionHandler.Send(stream, true);

				ReleaseReferences();
			});
		}
		
		public void SetFuture<T>(Task<T> future, Func<int, T, ByteStream> marshaller)
		{
			future.ContinueWith((task) =>
			{
				try
				{
					// task.Result rethrows if the task faulted; the reply has no form for a fault,
					// so then nothing is sent, but the proxy is dropped all the same.
					var stream = marshaller(StubId, task.Result);
					ConnectionHandler.Send(stream, true);
				}
				finally
				{
					ReleaseReferences();
				}
			});
		}

		public ConnectionHandler GetConnectionHandler()
		{
			return ConnectionHandler;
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
