/*
 * Base for classes that either serve an interface or connect to one, and the receiver that sends
 * each incoming message to its stub. When serving, each accepted client gets a server-side
 * ConnectionHandler with the registered interface stub created up front. When connecting, a
 * client-side handler is returned to the caller. Handlers are tracked in a set guarded by the
 * connector's lock.
 */
using System;
using System.Collections.Generic;

namespace Ixvera.Proglibs.Ipc2
{
	public abstract class Connector : IReceiver, Ipc.IServerListener
	{
		private string mInterfaceName;
		private List<string> mUsedModules;
		private Type mType;
		private object mKey;
		private Func<object, int, ConnectionHandler, IStub> mConnectorInterfaceFactory;
		private HashSet<ConnectionHandler> mConnections = new HashSet<ConnectionHandler>();
		private Ipc.IServer mServer;
		private string mProtocolChksum;

		protected void SetProtocolChksum(string chkSum)
		{
			mProtocolChksum = chkSum;
		}

		public string GetProtocolChksum()
		{
			return mProtocolChksum;
		}

		protected void RegisterServerImpl(string interfaceName, bool allowRemote, Type type, object key, Func<object, int, ConnectionHandler, IStub> factory, List<string> usedModules)
		{
			mInterfaceName = interfaceName;
			mType = type;
			mKey = key;
			mConnectorInterfaceFactory = factory;
			mUsedModules = usedModules;

			mServer = Ipc.CreateServer(mInterfaceName, allowRemote, this);
		}

		protected ConnectionHandler ConnectImpl(string interfaceName, string host, List<string> usedModules)
		{
			mInterfaceName = interfaceName;
			var handler = new ConnectionHandler(Ipc.CreateDataConnection(mInterfaceName), this, usedModules);
			lock(this)
			{
				mConnections.Add(handler);
			}
			return handler;
		}

		protected void DisconnectImpl(ConnectionHandler ch)
		{
			ch.Disconnect();
		}

		protected void UnregisterServerImpl()
		{
			lock(this)
			{
				mServer.Disconnect();
			}
		}

		/// <summary>
		/// Reads the 9-byte header (stub id, module id, method id), rewinds so Receive can read it
		/// again, and lets the addressed stub decide whether the call is logged.
		/// </summary>
		public bool LogCall(ByteStream data, ConnectionHandler ch)
		{
			long pos = data.BaseStream.Position;
			int key = data.Reader.ReadInt32();
			byte moduleId = data.Reader.ReadByte();
			int methodId = data.Reader.ReadInt32();
			data.BaseStream.Position = pos;

			var stub = ch.GetStub(key);
			return stub.LogCall(methodId);
		}

		public ByteStream Receive(ByteStream data, ConnectionHandler ch)
		{
			// The first int of every message is the stub id, which GetStub resolves; the stub then
			// reads the rest.
			int key = data.Reader.ReadInt32();
			var stub = ch.GetStub(key);
			return stub.Receive(data, ch);
		}

		public void Disconnected(ConnectionHandler connectionHandler)
		{
			lock(this)
			{
				mConnections.Remove(connectionHandler);
			}
		}

		public void Disconnected()
		{
		}

		public void ClientConnected(Ipc.IDataConnection connection)
		{
			var handler = new ConnectionHandler(mInterfaceName, connection, this, mUsedModules);
			// Each handler numbers stubs from 0, so the interface object registered here gets id 0
			// on every new connection.
			handler.GetOrCreateStub(mKey, mType, mConnectorInterfaceFactory);
			lock(this)
			{
				mConnections.Add(handler);
			}
		}
	}
}
