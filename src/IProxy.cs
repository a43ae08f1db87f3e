namespace Ixvera.Proglibs.Ipc2
{
    /**
     * Interface implemented by all remote proxy objects.
     */
    public interface IProxy
    {
        /// <summary>
        /// Identifies the stub on the remote side that this proxy forwards calls to.
        /// </summary>
        int StubId { get; }

        void IncreaseReferenceCount();
        void ReleaseReferences();
    }
}
