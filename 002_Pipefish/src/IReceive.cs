namespace Pipefish
{
    /// <summary>
    /// Implemented by an actor for each message body type it handles.
    /// </summary>
    public interface IReceive<in T> where T : IMessage
    {
        void Receive(T message);
    }
}
