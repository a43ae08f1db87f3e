/*
 * Manages one established connection in either role: it hands incoming calls to the receiver,
 * sends outgoing calls, and keeps tables that map ids to local stubs and to remote proxies.
 * Handlers built through the internal constructor act as servers; they number each call and write
 * every call and reply to a binary log. A client handler closes its data connection once it holds
 * no proxies and no stubs. The handler lock guards the proxies and call ids, and the stub-table
 * lock guards the stubs; when both are needed, the handler lock is taken first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Ixvera.Proglibs.Dus;

// ConnectionHandler can handle connection to either a server or a client.
// When a connection is Established, a ConnectionHandler is created to administer this specific item.

namespace Ixvera.Proglibs.Ipc2
{
	public class ConnectionHandler : Ipc.IDataConnectionListener
	{
		private enum MessageType
		{
			Call,
			Reply
		}

		public bool IsServer { get { return mIsServer; } }
		public bool IsConnected { get { return mIsConnected; } }

		// static
		const int mMagic = 0xb00b135;
		/// <summary>
		/// Shared by all handlers and keyed by log extension, so handlers with the same extension
		/// append to one log; it is guarded by locking the dictionary itself.
		/// </summary>
		private static Dictionary<string, DusBinLog> mLoggers = new Dictionary<string, DusBinLog>();
		private static int mNextConnectionId = 0;

		// c'tor
		private Ipc.IDataConnection mDataConnection;
		private IReceiver mReceiver;
		private bool mIsConnected;

		public ConnectionHandler(Ipc.IDataConnection connection, IReceiver receiver, List<string> usedModules)
		{
			mIsConnected = true;
			mDataConnection = connection;
			mDataConnection.Listener = this;
			mReceiver = receiver;
			for(byte i = 0; i < usedModules.Count; i++)
			{
				// A module's id is its position in the list; a name listed twice keeps its later
				// position.
				mUsedModules[usedModules[i]] = i;
			}
		}

		internal ConnectionHandler(string logfileExtension, Ipc.IDataConnection connection, IReceiver receiver, List<string> usedModules)
			: this(connection, receiver, usedModules)
		{
			lock(mLoggers)
			{
				if(!mLoggers.ContainsKey(logfileExtension))
				{
					mLoggers.Add(logfileExtension, DusBinLog.Create("prot_log." + logfileExtension, "prot_log_old." + logfileExtension));
					DusBinLog.GenerateChksumFile("prot_log." + logfileExtension, receiver.GetProtocolChksum());
				}
				mLogger = mLoggers[logfileExtension];

				mConnectionId = mNextConnectionId;
				mNextConnectionId++;
			}
			// Only this constructor sets a logger and marks the handler as server, so only server
			// handlers number and log calls.
			mIsServer = true;
		}

		// module
		private Dictionary<string, byte> mUsedModules = new Dictionary<string, byte>();
		public byte GetModuleId(string module)
		{
			byte id;
			Dus.Dus.Assert(mUsedModules.TryGetValue(module, out id), "Can not find module: " + module);
			return id;
		}

		// Disconnected
		public void Disconnected()
		{
			lock(this)
			{
				mIsConnected = false;
				mReceiver.Disconnected(this);
			}
		}

		// logging
		private DusBinLog mLogger;
		private int mNextCallId;
		private void Log(MessageType mt, ByteStream msg, bool isFromServer, bool log, int callId)
		{
			DateTime now = DateTime.Now;

			int size = msg.Size;
			if(!log)
			{
				// An unlogged call still records its first 9 bytes, which are the stub key (4),
				// the module id (1) and the method id (4) that LogCall reads; an unlogged reply
				// records no payload.
				size = mt == MessageType.Call ? 9 : 0;
			}

			// The header written below is exactly 32 bytes: magic 4, seven shorts of time 14,
			// connection id 4, direction 1, size 4, type 1 and call id 4.
			using(MemoryStream ms = new MemoryStream(32 + size))
			{
				BinaryWriter wr = new BinaryWriter(ms);
				wr.Write(mMagic);
				wr.Write((short)now.Year);
				wr.Write((short)now.Month);
				wr.Write((short)now.Day);
				wr.Write((short)now.Hour);
				wr.Write((short)now.Minute);
				wr.Write((short)now.Second);
				wr.Write((short)now.Millisecond);
				wr.Write(mConnectionId);
				wr.Write((byte)(isFromServer ? 1 : 0));
				wr.Write(size);
				wr.Write((byte)mt);
				wr.Write(callId);

				// The payload is copied from the start of the buffer and the position is then
				// restored, so the caller's own reading or writing is not disturbed.
				long pos = msg.BaseStream.Position;
				msg.BaseStream.Position = 0;
				byte[] buf = new byte[size];
				msg.Reader.Read(buf, 0, size);
				wr.Write(buf, 0, size);
				msg.BaseStream.Position = pos;

				mLogger.Write(wr.BaseStream);
			}
		}
		private int mConnectionId;
		private bool mIsServer;

		// data
		public ByteStream CallReceived(ByteStream data)
		{
			ByteStream msg = null;
			// when server: generate call id
			// log
			// process
			// log
			if(mIsServer)
			{
				int callId;
				lock(this)
				{
					callId = mNextCallId++;
					// Call ids wrap back to 0 before reaching int.MaxValue, so they stay
					// non-negative.
					if(mNextCallId == int.MaxValue)
					{
						mNextCallId = 0;
					}
				}

				// LogCall peeks at the header and restores the stream position, so Receive below
				// reads the same header again.
				bool log = mReceiver.LogCall(data, this);
				
				Log(MessageType.Call, data, false, log, callId);
				msg = mReceiver.Receive(data, this);
				Log(MessageType.Reply, msg, true, log, callId);
			}
			else
			{
				msg = mReceiver.Receive(data, this);
			}
			return msg;
		}

		public ByteStream Send(ByteStream data, bool logCall)
		{
			ByteStream msg = null;
			// when server: generate call id
			// log
			// process
			// log
			if(mIsServer)
			{
				int callId;
				lock(this)
				{
					callId = mNextCallId++;
					if(mNextCallId == int.MaxValue)
					{
						mNextCallId = 0;
					}
				}
				
				Log(MessageType.Call, data, mIsServer, logCall, callId);
				msg = mDataConnection.Send(data);
				// The data connection returns null when the native send fails, and then no reply
				// is logged.
				if(msg != null)
				{
					Log(MessageType.Reply, msg, !mIsServer, logCall, callId);
				}
			}
			else
			{
				msg = mDataConnection.Send(data);
			}
			return msg;
		}

		public void Disconnect()
		{
			lock(this)
			{
				mIsConnected = false;
				// The loop works on a copy because ReleaseReferences removes entries from mProxies
				// through RemoveProxy. Clearing mIsConnected first keeps TryDisconnect from
				// disconnecting again during the loop.
				HashSet<WeakReference> collection = new HashSet<WeakReference>(mProxies.Values);
				foreach(var obj in collection)
				{
					IProxy proxy = obj.Target as IProxy;
					if(proxy != null)
					{
						proxy.ReleaseReferences();
					}
				}
			}
			mDataConnection.Disconnect();
		}

		// allocate
		public ByteStream Allocate(int size)
		{
			return mDataConnection.Allocate(size);
		}
		public void Free(ByteStream stream)
		{
			mDataConnection.Free(stream);
		}

		// stubs
		int mNextStubId;
		private int GetNewStubId()
		{
			int result = 0;
			lock(mStubsById)
			{
				result = mNextStubId;
				mNextStubId++;
			}
			return result;
		}

		public void DecreaseStubReferenceCount(IStub stub, int amount, Type type)
		{
			bool tryDisconnect = false;
			lock(mStubsById)
			{
				// A stub is dropped only when its own count reaches 0, and both tables are cleared
				// together so lookups by id and by instance agree.
				if(stub.DecreaseReferenceCount(amount) == 0)
				{
					mStubsById.Remove(stub.Id);
					mStubsByInstance.Remove(new Tuple<object, Type>(stub.Key, type));
					tryDisconnect = mStubsByInstance.Count == 0;
				}
			}

			// TryDisconnect runs outside the stub lock because it takes the handler lock first.
			if(tryDisconnect)
			{
				TryDisconnect();
			}
		}

		private Dictionary<int, IStub> mStubsById = new Dictionary<int, IStub>();
		public IStub GetStub(int id)
		{
			IStub stub;
			lock(mStubsById)
			{
				Dus.Dus.Assert(mStubsById.TryGetValue(id, out stub), "Could not find stub by id:" + id);
				
			}
			return stub;
		}

		private Dictionary<Tuple<object, Type>, IStub> mStubsByInstance = new Dictionary<Tuple<object, Type>, IStub>();
		/// <summary>
		/// Stubs are keyed by object and type together, so one object exposed under two types gets
		/// two stubs. createStub must give the stub the id it is passed, because result.Id is used
		/// as the key in the id table.
		/// </summary>
		public IStub GetOrCreateStub(object key, Type type, Func<object, int, ConnectionHandler, IStub> createStub)
		{
			IStub result = null;
			var tuple = new Tuple<object, Type>(key, type);
			lock(mStubsById)
			{
				if(mStubsByInstance.TryGetValue(tuple, out result))
				{
					result.IncreaseReferenceCount();
				}
				else
				{
					result = createStub(key, GetNewStubId(), this);
					mStubsById.Add(result.Id, result);
					mStubsByInstance.Add(tuple, result);
				}
			}
			return result;
		}

		// proxies
		Dictionary<int, WeakReference> mProxies = new Dictionary<int, WeakReference>();
		public object GetOrCreateProxy(int id, Func<int, ConnectionHandler, IProxy> createProxy)
		{
			IProxy result = null;
			WeakReference weak = null;

			lock(this)
			{
				if(!mProxies.TryGetValue(id, out weak))
				{
					result = createProxy(id, this);
					weak = new WeakReference(result);
					mProxies.Add(id, weak);
				}
				else
				{
					result = weak.Target as IProxy;
					// The proxy for this id was collected, so a fresh one is created and stored in
					// the existing weak reference.
					if(result == null)
					{
						result = createProxy(id, this);
						weak.Target = result;
					}
					else
					{
						result.IncreaseReferenceCount();
					}
				}
			}
			return result;
		}

		public void RemoveProxy(int id)
		{
			bool tryDisconnect = false;
			lock(this)
			{
				mProxies.Remove(id);
				tryDisconnect = mProxies.Count == 0;
			}

			if(tryDisconnect)
			{
				TryDisconnect();
			}
		}
		void TryDisconnect()
		{
			bool disc = false;
			if(!mIsServer)
			{
				lock(this)
				{
					bool noProxies = mProxies.Count == 0;
					bool noStubs = false;
					lock(mStubsById)
					{
						noStubs = mStubsById.Count == 0;
						// mIsConnected is cleared under both locks, so only one caller goes on to
						// disconnect.
						if(noProxies && noStubs && mIsConnected)
						{
							disc = true;
							mIsConnected = false;
						}
					}
				}
				if(disc)
				{
					mDataConnection.Disconnect();
				}
			}
		}
	}
}
