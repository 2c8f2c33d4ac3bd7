/*
 * Passes storage streams through unchanged; DirectoryMessageStore uses it when no transform is
 * given.
 */
using System.IO;

namespace Pipefish.Util.Storage
{
    public class IdentityStorageStreamTransform : IStorageStreamTransform
    {
        public Stream CreateReadStream(Stream storage)
        {
            return storage;
        }

        public Stream CreateWriteStream(Stream storage)
        {
            return storage;
        }
    }
}
