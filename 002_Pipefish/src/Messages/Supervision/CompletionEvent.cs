namespace Pipefish.Messages.Supervision
{
    /// <summary>
    /// Sent to a supervisor when a supervised actor has finished, with how it finished.
    /// </summary>
    public class CompletionEvent : IMessage
    {
        public CompletionEvent(CompletionStatus status, Error error)
        {
            this.Status = status;
            this.Error = error;
        }

        public CompletionStatus Status { get; private set; }

        /// <summary>
        /// Gets the reason of a failure, or null.
        /// </summary>
        public Error Error { get; private set; }
    }
}
