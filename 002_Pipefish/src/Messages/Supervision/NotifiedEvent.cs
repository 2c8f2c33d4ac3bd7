namespace Pipefish.Messages.Supervision
{
    /// <summary>
    /// Raised by an actor to indicate an update to a related monitor.
    /// </summary>
    public class NotifiedEvent : IMessage
    {
    }
}
