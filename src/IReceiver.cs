namespace Ixvera.Proglibs.Ipc2
{
    /**
     * Protocol-specific interface used for implementing the skeleton class
     * for a remote interface.
     */
    public interface IReceiver
    {
        bool LogCall(ByteStream data, ConnectionHandler connectionHandler);
        /// <summary>
        /// Decodes an incoming call from the byte stream and returns the encoded reply for that
        /// connection.
        /// </summary>
        ByteStream Receive(ByteStream data, ConnectionHandler connectionHandler);
        /// <summary>
        /// Invoked when a connection closes, so per-connection state can be dropped.
        /// </summary>
        void Disconnected(ConnectionHandler connectionHandler);
        string GetProtocolChksum();
    }
}
