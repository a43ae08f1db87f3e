namespace Ixvera.Proglibs.Ipc2
{
    /**
     * Protocol-specific interface used for implementing the proxy class of
     * an remote interface.
     */
    public interface IStub
    {
        int Id { get; }
        object Key { get; }

        ByteStream Receive(ByteStream data, ConnectionHandler ch);
        void IncreaseReferenceCount();
        /// <summary>
        /// Subtracts the given amount at once and returns the remaining count, letting callers
        /// detect zero.
        /// </summary>
        int DecreaseReferenceCount(int amount);
        /// <summary>
        /// Decides per method identifier whether the call should be logged.
        /// </summary>
        bool LogCall(int methodId);
    }
}
