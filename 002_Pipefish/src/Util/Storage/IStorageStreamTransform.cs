/*
 * Wraps a storage stream in separate transforming streams for reading and writing.
 */
using System.IO;

namespace Pipefish.Util.Storage
{
    public interface IStorageStreamTransform
    {
        Stream CreateReadStream(Stream storage);
        Stream CreateWriteStream(Stream storage);
    }
}
