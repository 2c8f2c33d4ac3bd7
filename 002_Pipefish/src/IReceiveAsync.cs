using System.Threading.Tasks;

namespace Pipefish
{
    /// <summary>
    /// Implemented by an actor for each message body type it handles asynchronously.
    /// </summary>
    public interface IReceiveAsync<in T> where T : IMessage
    {
        Task ReceiveAsync(T message);
    }
}
