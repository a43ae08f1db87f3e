/*
 * Binds to the native connection library through P/Invoke and adapts it to managed interfaces:
 * DataConnectionImpl for one connection and ServerImpl for a listening endpoint. Native code calls
 * back through static functions, each given an opaque custom pointer that is a GCHandle to the
 * managed object it belongs to. A client connection creates a handle and connects. On the server,
 * the native side reports each new connection to ClientConnected, which wraps it and hands back
 * the data callbacks. Work the native side asks to run is queued onto the managed thread pool.
 */
using System;
using System.Threading;
using System.Runtime.InteropServices;
using Ixvera.Proglibs.Dus;

namespace Ixvera.Proglibs.Ipc2
{
	public static class Ipc
	{
		/// <summary>
		/// Each native entry point uses the C calling convention; the connection functions signal
		/// success with 0, as their callers check.
		/// </summary>
		[DllImport("Ipc2.Connection.dll", CallingConvention = CallingConvention.Cdecl)]
		static extern IntPtr ixvera_ipc2_alloc(IntPtr conn, int size);

		[DllImport("Ipc2.Connection.dll", CallingConvention = CallingConvention.Cdecl)]
		static extern void ixvera_ipc2_free(IntPtr conn, IntPtr mem);

		[DllImport("Ipc2.Connection.dll", CallingConvention = CallingConvention.Cdecl)]
		static extern IntPtr ixvera_ipc2_connection_create();

		[DllImport("Ipc2.Connection.dll", CallingConvention = CallingConvention.Cdecl)]
		static extern void ixvera_ipc2_connection_close(IntPtr handle);

		[DllImport("Ipc2.Connection.dll", CallingConvention = CallingConvention.Cdecl)]
		static extern int ixvera_ipc2_connection_listen(
			IntPtr conn, 
			string interface_name,
			int accept_remote_connections,
			IntPtr callbacks,
			IntPtr custom);

		[DllImport("Ipc2.Connection.dll", CallingConvention = CallingConvention.Cdecl)]
		static extern int ixvera_ipc2_connection_connect(
			IntPtr conn, 
			string interface_name,
			string remote_host,
			IntPtr callbacks,
			IntPtr custom);

		[DllImport("Ipc2.Connection.dll", CallingConvention = CallingConvention.Cdecl)]
		static extern int ixvera_ipc2_connection_send(
			IntPtr handle,
			IntPtr in_data,
			int in_size,
			ref IntPtr out_data,
			ref int out_size);

		[DllImport("Ipc2.Connection.dll", CallingConvention = CallingConvention.Cdecl)]
		static extern void ixvera_ipc2_connection_disconnect(
			IntPtr handle);

		[DllImport("Ipc2.Connection.dll", CallingConvention = CallingConvention.Cdecl)]
		static extern void ixvera_ipc2_execute_work(IntPtr work);

		private static IntPtr MarshalToPointer(object data)
		{
			// Copies a callback struct into unmanaged memory, so the native side receives a
			// pointer to the function pointers.
			IntPtr buf = Marshal.AllocHGlobal(Marshal.SizeOf(data));
			Marshal.StructureToPtr(data, buf, false);
			return buf;
		}
		
		//////////////////////////////////////
		// Client

		[StructLayout(LayoutKind.Sequential)]
		struct ixvera_ipc2_data_callbacks_t
		{
			public ixvera_ipc2_data_callbacks_t_receive receive;
			public ixvera_ipc2_data_callbacks_t_disconnect disconnect;
			public ixvera_ipc2_data_callbacks_t_execute_work execute_work;
		}

		public interface IDataConnectionListener
		{
			ByteStream CallReceived(ByteStream data);
			void Disconnected();
		}

		public interface IDataConnection
		{ 
			IDataConnectionListener Listener { get; set; }

			ByteStream Allocate(int size);
			void Free(ByteStream stream);

			ByteStream Send(ByteStream data);
			void Disconnect();
		}

		class DataConnectionImpl : IDataConnection
		{
			internal IntPtr Handle { get; private set; }
			public IDataConnectionListener Listener { get; set; }
			public ixvera_ipc2_data_callbacks_t DataCallBacks { get; } = mDataCallBacks;

			/// <summary>
			/// Holding the callback delegates in a static field keeps them reachable, so the
			/// function pointers given to native code stay valid.
			/// </summary>
			static ixvera_ipc2_data_callbacks_t mDataCallBacks;

			static DataConnectionImpl()
			{
				mDataCallBacks = new ixvera_ipc2_data_callbacks_t()
				{
					receive = Ipc.CallReceived,
					disconnect = Ipc.Disconnected,
					execute_work = Ipc.ExecuteWork
				};
			}

			internal DataConnectionImpl(string connectionString)
			{
				Handle = Ipc.ixvera_ipc2_connection_create();
				// The GCHandle lets native callbacks find this object again; Disconnected frees
				// it. When nothing listens no callback ever comes, so it is freed here and sends fail.
				var custom = GCHandle.Alloc(this);
				if(Ipc.ixvera_ipc2_connection_connect(
					Handle,
					connectionString,
					"",
					Ipc.MarshalToPointer(mDataCallBacks),
					(IntPtr)custom) != 0)
				{
					custom.Free();
				}
			}

			/// <summary>
			/// Used for server-side connections, whose handle comes from the native connect
			/// callback; their GCHandle is allocated in ClientConnected.
			/// </summary>
			internal DataConnectionImpl(IntPtr handle)
			{
				Handle = handle;
			}
			
			~DataConnectionImpl()
			{
			}
			
			/// <summary>
			/// The memory comes from the native side and is released with Free, which passes the
			/// same address back.
			/// </summary>
			public ByteStream Allocate(int size)
			{
				return new ByteStream(Ipc.ixvera_ipc2_alloc(Handle, size), size);
			}
			
			public void Free(ByteStream stream)
			{
				if (stream != null)
                    Ipc.ixvera_ipc2_free(Handle, stream.Address);
			}

			public ByteStream Send(ByteStream data)
			{
				IntPtr buf = new IntPtr();
				int size = 0;

				// A zero result means success, and the reply buffer it filled is wrapped as a
				// ByteStream; any other result gives null.
				if (Ipc.ixvera_ipc2_connection_send(
					Handle, data.Address, (int)data.BaseStream.Length,
					ref buf, ref size) == 0)
					return new ByteStream(buf, size);
				else 
					return null;
			}

			public void Disconnect()
			{
				Ipc.ixvera_ipc2_connection_disconnect(Handle);
			}
		}

		public static IDataConnection CreateDataConnection(string connectionString)
		{
			return new DataConnectionImpl(connectionString);
		}

		/// <summary>
		/// Matches the native receive callback: the input buffer and size come in, and the reply
		/// buffer and size go out through the refs.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		delegate void ixvera_ipc2_data_callbacks_t_receive(
			IntPtr custom, IntPtr in_data, int in_size, ref IntPtr out_data, ref int out_size);

		static void CallReceived(
			IntPtr custom, IntPtr inData, int inSize, ref IntPtr outData, ref int outSize)
		{
			// An exception must not unwind into native code, so failures here are reported through
			// Dus.Dus.Fatal.
			try
			{
				var conn = GCHandle.FromIntPtr(custom).Target as DataConnectionImpl;
				ByteStream data = new ByteStream(inData, inSize);
				ByteStream reply = conn.Listener.CallReceived(data);
				// The reply's own buffer is handed back to the native side by address and length.
				outData = reply.Address;
				outSize = (int)reply.BaseStream.Length;
			}
			catch(Exception ex)
			{
				Dus.Dus.Fatal("Exception caught while processing a CallReceived: " + ex, "DUS");
			}
		}

		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		delegate void ixvera_ipc2_data_callbacks_t_disconnect(IntPtr custom);

		static void Disconnected(IntPtr custom)
		{
			try
			{
				var handle = GCHandle.FromIntPtr(custom);

				var conn = handle.Target as DataConnectionImpl;
				// The listener is told first, then the native handle is closed, and only then is
				// the GCHandle freed, since after that custom no longer resolves.
				conn.Listener.Disconnected();
				ixvera_ipc2_connection_close(conn.Handle);

				handle.Free(); // unregister custom data
			}
			catch (Exception ex)
			{
				Dus.Dus.Fatal("Exception caught while processing a Disconnected: " + ex, "DUS");
			}
		}

		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		delegate void ixvera_ipc2_data_callbacks_t_execute_work(
			IntPtr custom,
            IntPtr work,
			int is_blocking);

		static void ExecuteWork(IntPtr custom, IntPtr work, int blocking)
		{
			try
			{
				// The native work item runs later on a pool thread, and this callback returns as
				// soon as it is queued.
				ThreadPool.QueueUserWorkItem(delegate
				{
					ixvera_ipc2_execute_work(work);
				});
			}
			catch (Exception ex)
			{
				Dus.Dus.Fatal("Exception caught while processing a ExecuteWork: " + ex, "DUS");
			}
		}

		/////////////////////////////////////
		// Server

		[StructLayout(LayoutKind.Sequential)]
		struct ixvera_ipc2_server_callbacks_t
		{
			public ixvera_ipc2_server_callbacks_t_connect connect;
			public ixvera_ipc2_server_callbacks_t_disconnect disconnect;
			public ixvera_ipc2_server_callbacks_t_execute_work execute_work;
		}

		public interface IServerListener
		{
			void ClientConnected(IDataConnection connection);
			void Disconnected();
		}

		public interface IServer
		{
			void Disconnect();
		}

		class ServerImpl : IServer
		{
			/// <summary>
			/// Static for the same reason as the data callbacks: the delegates must outlive any
			/// native use of their pointers.
			/// </summary>
			static ixvera_ipc2_server_callbacks_t mCallBacks;
			internal IntPtr Handle { get; private set; }
			
			internal IServerListener Listener { get; set; }
			
			internal ServerImpl(string connectionString, bool allowRemote, IServerListener listener)
			{
				Listener = listener;
				Handle = Ipc.ixvera_ipc2_connection_create();
				var custom = GCHandle.Alloc(this);
				if(Ipc.ixvera_ipc2_connection_listen(
					Handle,
					connectionString,
					allowRemote ? 1 : 0,
					Ipc.MarshalToPointer(mCallBacks),
					(IntPtr)custom) != 0)
				{
					// If listening fails, no server callback can arrive to free the GCHandle, so
					// it is freed here before the assertion.
					custom.Free();
					Dus.Dus.Assert(false, "Can not serve interface: " + connectionString);
				}
			}

			public void Disconnect()
			{
				Ipc.ixvera_ipc2_connection_disconnect(Handle);
			}

			static ServerImpl()
			{
				mCallBacks = new ixvera_ipc2_server_callbacks_t()
				{
					connect = Ipc.ClientConnected,
					disconnect = Ipc.ServerDisconnected,
					execute_work = Ipc.ExecuteWork
				};
			}
		}

		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		delegate void ixvera_ipc2_server_callbacks_t_connect(
			IntPtr custom,
			IntPtr handle,
			ref ixvera_ipc2_data_callbacks_t data_callbacks,
			ref IntPtr data_custom);

		internal static IServer CreateServer(string connectionString, bool allowRemote, IServerListener listener)
		{
			return new ServerImpl(connectionString, allowRemote, listener);
		}

		static void ClientConnected(
			IntPtr custom,
			IntPtr handle,
			ref ixvera_ipc2_data_callbacks_t callbacks,
			ref IntPtr dataCustom)
		{
			try
			{
				var server = GCHandle.FromIntPtr(custom).Target as ServerImpl;
				// The listener builds a ConnectionHandler, which installs itself as this
				// connection's Listener before the callbacks are returned to native code.
				var connection = new DataConnectionImpl(handle);
				server.Listener.ClientConnected(connection);
				callbacks = connection.DataCallBacks;
				// The data callbacks and a new GCHandle to the connection are passed back, so
				// later receive and disconnect callbacks find this object.
				dataCustom = (IntPtr)GCHandle.Alloc(connection);
			}
			catch (Exception ex)
			{
				Dus.Dus.Fatal("Exception caught while processing a ClientConnected: " + ex, "DUS");
			}
		}

		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		delegate void ixvera_ipc2_server_callbacks_t_disconnect(IntPtr custom);
		
		/// <summary>
		/// Reverses the listen: it closes the native handle, notifies the listener and frees the
		/// GCHandle created in the constructor.
		/// </summary>
		static void ServerDisconnected(IntPtr custom)
		{
			try
			{
				var handle = GCHandle.FromIntPtr(custom);
				var server = handle.Target as ServerImpl;
				ixvera_ipc2_connection_close(server.Handle);

				server.Listener.Disconnected();
				handle.Free();
			}
			catch (Exception ex)
			{
				Dus.Dus.Fatal("Exception caught while processing a ServerDisconnected: " + ex, "DUS");
			}
		}

		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		delegate void ixvera_ipc2_server_callbacks_t_execute_work(
			IntPtr custom,
			IntPtr work,
			int is_blocking);
	}
}
