/*
 * Passes an awaited result across the connection as a 4-byte stub id: Encode registers the stub
 * and writes its id, and Decode maps a read id to a proxy.
 */
namespace Ixvera.Proglibs.Ipc2
{
	// An task<T> async interface is always server->client.
	public class AsyncMarshaller
	{
		public static int SizeOf<T>(AsyncStub<T> a)
		{
			return 4;
		}
		public static void Encode<T>(ByteStream stream, AsyncStub<T> value, ConnectionHandler administration)
		{
			// The stub itself is the key, so encoding the same stub twice writes its first id
			// again.
			var stub = administration.GetOrCreateStub(value, value.GetType(), (_key, id, ch) =>
			{
				value.Id = id;
				return value;
			});

			stream.Writer.Write(stub.Id);
		}
		public static AsyncProxy Decode(ByteStream stream, ConnectionHandler administration)
		{
			var stubId = stream.Reader.ReadInt32();
			return (AsyncProxy)administration.GetOrCreateProxy(stubId, (_stubId, ch) =>
			{
				return new AsyncProxy(_stubId, administration);
			});
		}
	}
}
