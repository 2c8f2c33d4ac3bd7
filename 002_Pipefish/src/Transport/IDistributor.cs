/*
 * Queries a remote space's connection status and gets a stream client for it.
 */
namespace Pipefish.Transport
{
    public interface IDistributor
    {
        bool TryGetConnectionStatus(string remoteSpace, out ConnectionStatus status);

        IStreamClient GetStreamClient(string remoteSpace);
    }
}
