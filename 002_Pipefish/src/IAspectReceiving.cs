namespace Pipefish
{
    /// <summary>
    /// Implemented by an aspect for each message body type it intercepts before the actor does.
    /// </summary>
    public interface IAspectReceiving<in T> where T : IMessage
    {
        Intervention Recieving(T message);
    }
}
