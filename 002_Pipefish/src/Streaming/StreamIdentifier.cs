namespace Pipefish.Streaming
{
    /// <summary>
    /// Identifies a stream held by a stream store.
    /// </summary>
    public class StreamIdentifier
    {
        public StreamIdentifier(string value)
        {
            this.Value = value;
        }

        public string Value { get; private set; }

        public override string ToString()
        {
            return this.Value;
        }
    }
}
