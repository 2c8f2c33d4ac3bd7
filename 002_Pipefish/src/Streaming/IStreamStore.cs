/*
 * Writes stream content and returns a receipt, then reads it through a callback or deletes it by
 * identifier.
 */
using System.IO;

namespace Pipefish.Streaming
{
    public interface IStreamStore
    {
        StreamReceipt Write(Stream content, long contentLength);
        void Read(StreamIdentifier streamIdentifier, System.Action<Stream> reader);
        void Delete(StreamIdentifier streamIdentifier);
    }
}
