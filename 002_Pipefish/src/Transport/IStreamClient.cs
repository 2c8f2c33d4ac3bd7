/*
 * Checks streaming support, then sends content written by a callback and returns a receipt.
 */
using Pipefish.Streaming;
using System.IO;

namespace Pipefish.Transport
{
    public interface IStreamClient
    {
        bool IsStreamingSupported();

        StreamReceipt Send(System.Action<Stream> streamWriter, long contentLength);
    }
}
