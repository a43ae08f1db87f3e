/*
 * Drives the example connector, stub and proxy against live servers. The tests cover serving and
 * connecting, async replies, the protocol log, the stub and proxy registries, and module ids. Most
 * tests serve a name, connect clients, assert on answers or on the ConnectionHandler's state, then
 * release proxies and stop serving. HasStub and ReadLog turn handler lookups and log files into
 * plain values to assert on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Ixvera.Proglibs.Ipc2.Example;
using Xunit;

namespace Ixvera.Proglibs.Ipc2.Tests
{
	/// <summary>
	/// The connection jobs through the example's connector, stub and proxy; each server has a name
	/// of its own.
	/// </summary>
	public class ConnectionTests
	{
		[Fact]
		public void ServesEachClientUntilItStops()
		{
			var server = new TextConnector();
			server.Serve("ipc2test.serve");
			// A second server under a name already served must fail.
			Assert.ThrowsAny<Exception>(() => new TextConnector().Serve("ipc2test.serve"));
			TextProxy first = new TextConnector().Connect("ipc2test.serve");
			Assert.Equal("olleh", first.Reverse("hello"));
			Assert.Equal("dlröw", first.Reverse("wörld"));
			TextProxy second = new TextConnector().Connect("ipc2test.serve");
			Assert.Equal("cba", second.Reverse("abc"));

			server.StopServing();
			// After serving stops, a new client fails with IOException, while first, connected
			// earlier, still gets answers below.
			Assert.Throws<IOException>(() => new TextConnector().Connect("ipc2test.serve").Reverse("x"));
			// A failed connect keeps nothing alive once its caller drops it.
			WeakReference failed = ConnectToNobody();
			// Collecting twice around the finalizers also frees what only a finalizer still held.
			// NoInlining on ConnectToNobody keeps the connection out of this frame.
			GC.Collect();
			GC.WaitForPendingFinalizers();
			GC.Collect();
			Assert.False(failed.IsAlive);
			Assert.Equal("yz", first.Reverse("zy"));
			first.ReleaseReferences();
			second.ReleaseReferences();
		}

		[Fact(Timeout = 10000)]
		public async Task AsyncCallCompletesAndItsStubUnregisters()
		{
			var server = new TextConnector();
			server.Serve("ipc2test.async");
			TextProxy proxy = new TextConnector().Connect("ipc2test.async");
			// The two calls are in flight at once; "wörld!" counts 6 because Length counts chars.
			Assert.Equal(new[] { 5, 6 }, await Task.WhenAll(proxy.Count("hello"), proxy.Count("wörld!")));
			// The two Counts' AsyncStubs are looked up under ids 0 and 1 and must leave the
			// handler once their results have arrived.
			Assert.True(SpinWait.SpinUntil(() => !HasStub(proxy.ConnectionHandler, 0) && !HasStub(proxy.ConnectionHandler, 1), 5000));
			proxy.ReleaseReferences();

			// A faulted task sends nothing but still drops its proxy, here a client's last one.
			ConnectionHandler ch = new TextConnector().Connect("ipc2test.async").ConnectionHandler;
			var faulted = (AsyncProxy)ch.GetOrCreateProxy(7, (id, handler) => new AsyncProxy(id, handler));
			// Dropping the root proxy leaves faulted as the client's only proxy.
			ch.RemoveProxy(0);
			faulted.SetFuture(Task.FromException<int>(new InvalidOperationException()), (id, count) => ch.Allocate(0));
			Assert.True(SpinWait.SpinUntil(() => !ch.IsConnected, 5000));
			server.StopServing();
		}

		[Fact(Timeout = 10000)]
		public async Task ServerLogsEachCallAndReply()
		{
			File.WriteAllText("prot_log.ipc2test.log", "earlier");
			var server = new TextConnector();
			server.Serve("ipc2test.log");
			TextProxy proxy = new TextConnector().Connect("ipc2test.log");
			proxy.Reverse("ab");
			await proxy.Count("abc");

			// call id, type (0 call, 1 reply), from the server, payload; an unlogged call keeps 9 bytes
			string[] expected =
			{
				"0 0 0 000000000000000000020000006162",
				"0 1 1 020000006261",
				"1 0 0 000000000001000000",
				"1 1 1 ",
				"2 0 1 0000000003000000",
				"2 1 0 ",
			};
			// In call 0 the payload reads stub 00000000, module 00, method 00000000, then "ab" as
			// length 02000000 and 6162. Call 2 is the server sending 3 to the client's AsyncStub.
			// Method 1 is logged without its arguments because TextStub.LogCall accepts only
			// method 0.
			string[] records = null;
			// Writes may trail the replies the client has already seen, so the file is read again
			// until it holds every expected record.
			SpinWait.SpinUntil(() => (records = ReadLog("prot_log.ipc2test.log")).Length == expected.Length, 5000);
			Assert.Equal(expected, records);
			// Serving moved the earlier log aside and wrote the checksum beside the new log.
			Assert.Equal("earlier", File.ReadAllText("prot_log_old.ipc2test.log"));
			Assert.Equal(TextConnector.ProtocolChksum, File.ReadAllText("prot_log.ipc2test.log.chksum"));
			proxy.ReleaseReferences();
			server.StopServing();
		}

		[Fact]
		public void RegistriesCountReferencesAndAClientWithNoneLeftDisconnects()
		{
			var server = new TextConnector();
			server.Serve("ipc2test.registries");
			TextProxy proxy = new TextConnector().Connect("ipc2test.registries");
			ConnectionHandler ch = proxy.ConnectionHandler;
			object key = new object();
			IStub stub = ch.GetOrCreateStub(key, typeof(TextStub), TextStub.Create);
			// The same key gives back the same stub; a new key takes the next id.
			Assert.Same(stub, ch.GetOrCreateStub(key, typeof(TextStub), TextStub.Create));
			IStub next = ch.GetOrCreateStub(new object(), typeof(TextStub), TextStub.Create);
			Assert.Equal(stub.Id + 1, next.Id);

			// Dropping the stubs' references leaves the client connected. Only releasing its last
			// proxy disconnects it, after which calls throw.
			ch.DecreaseStubReferenceCount(stub, 2, typeof(TextStub));
			ch.DecreaseStubReferenceCount(next, 1, typeof(TextStub));
			Assert.True(ch.IsConnected);
			proxy.ReleaseReferences();
			Assert.False(ch.IsConnected);
			Assert.Throws<IOException>(() => proxy.Reverse("x"));

			var client = new TextConnector();
			TextProxy held = client.Connect("ipc2test.registries");
			Assert.Equal("ba", held.Reverse("ab"));
			client.Disconnect(held);
			Assert.False(held.ConnectionHandler.IsConnected);
			Assert.Throws<IOException>(() => held.Reverse("x"));
			server.StopServing();
		}

		[Fact]
		public void ModuleIdIsThePositionInTheList()
		{
			// The handler is built on a connection to a name nothing serves, so no server is
			// needed to look up module ids.
			var ch = new ConnectionHandler(Ipc.CreateDataConnection("ipc2test.nobody"), new TextConnector(), new List<string> { "Base", "Text", "Extra" });
			Assert.Equal(1, ch.GetModuleId("Text"));
			Assert.Equal(2, ch.GetModuleId("Extra"));
			Assert.ThrowsAny<Exception>(() => ch.GetModuleId("Missing"));
		}

		/// <summary>
		/// A connection to a name that nothing serves, held only weakly once this returns.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private static WeakReference ConnectToNobody()
		{
			return new WeakReference(Ipc.CreateDataConnection("ipc2test.nobody"));
		}

		private static bool HasStub(ConnectionHandler ch, int id)
		{
			try
			{
				// GetStub throws for an id with no stub, which counts here as absent.
				ch.GetStub(id);
				return true;
			}
			catch(Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// Each record of a protocol log as "call id, type, from the server, payload in hex", in
		/// call id and type order; every record must start with the magic number.
		/// </summary>
		private static string[] ReadLog(string fileName)
		{
			var reader = new BinaryReader(new MemoryStream(File.ReadAllBytes(fileName)));
			var records = new List<Tuple<int, byte, string>>();
			while(reader.BaseStream.Position < reader.BaseStream.Length)
			{
				// Each record holds the magic number, 18 bytes not checked here, a from-server
				// byte, the payload size, a type byte, the call id, then that many payload bytes.
				Assert.Equal(0xb00b135, reader.ReadInt32());
				reader.ReadBytes(18);
				byte fromServer = reader.ReadByte();
				int size = reader.ReadInt32();
				byte type = reader.ReadByte();
				int callId = reader.ReadInt32();
				records.Add(Tuple.Create(callId, type, callId + " " + type + " " + fromServer + " " + Convert.ToHexString(reader.ReadBytes(size))));
			}
			// Sorting puts each call before its reply, whatever order they were written in.
			return records.OrderBy(r => r.Item1).ThenBy(r => r.Item2).Select(r => r.Item3).ToArray();
		}
	}
}
