using System.Collections.Generic;

namespace Ixvera.Proglibs.Ipc2.Example
{
	/// <summary>
	/// Serves the interface of module "Text" or connects to it, as a generated connector does.
	/// </summary>
	public class TextConnector : Connector
	{
		/// <summary>
		/// Stands for the checksum that the generator takes over the interface's protocol.
		/// </summary>
		public const string ProtocolChksum = "7e3a91c2";
		public static readonly List<string> UsedModules = new List<string> { "Text" };

		public void Serve(string interfaceName)
		{
			SetProtocolChksum(ProtocolChksum);
			RegisterServerImpl(interfaceName, false, typeof(TextStub), this, TextStub.Create, UsedModules);
		}

		public void StopServing()
		{
			UnregisterServerImpl();
		}

		/// <summary>
		/// Connects and returns the proxy of the server's root stub, id 0.
		/// </summary>
		public TextProxy Connect(string interfaceName)
		{
			ConnectionHandler ch = ConnectImpl(interfaceName, "", UsedModules);
			return (TextProxy)ch.GetOrCreateProxy(0, (id, handler) => new TextProxy(id, handler));
		}

		public void Disconnect(TextProxy proxy)
		{
			DisconnectImpl(proxy.ConnectionHandler);
		}
	}
}
