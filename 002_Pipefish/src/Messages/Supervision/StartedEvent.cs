using System;

namespace Pipefish.Messages.Supervision
{
    /// <summary>
    /// Tells a supervisor that an actor has started on the message it was sent.
    /// </summary>
    public class StartedEvent : IMessage
    {
        public StartedEvent(Guid initiatingMessageId)
        {
            this.InitiatingMessageId = initiatingMessageId;
        }

        public Guid InitiatingMessageId { get; private set; }
    }
}
