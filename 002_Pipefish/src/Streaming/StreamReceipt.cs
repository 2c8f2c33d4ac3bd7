namespace Pipefish.Streaming
{
    /// <summary>
    /// Returned when a stream has been written, naming it for later reads.
    /// </summary>
    public class StreamReceipt
    {
        public StreamReceipt(StreamIdentifier streamIdentifier)
        {
            this.StreamIdentifier = streamIdentifier;
        }

        public StreamIdentifier StreamIdentifier { get; private set; }
    }
}
