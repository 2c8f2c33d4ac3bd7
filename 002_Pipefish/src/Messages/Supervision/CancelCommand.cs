using System;

namespace Pipefish.Messages.Supervision
{
    /// <summary>
    /// Asks a supervised actor to cancel its work by the given UTC time.
    /// </summary>
    public class CancelCommand : IMessage
    {
        public CancelCommand(DateTime timeoutAtUtc)
        {
            this.TimeoutAtUtc = timeoutAtUtc;
        }

        public DateTime TimeoutAtUtc { get; private set; }
    }
}
