using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Pipefish.Util.Storage;

namespace Pipefish.Persistence.Filesystem
{
    /// <summary>
    /// Keeps the state of each actor in a file of its own in one directory.
    /// </summary>
    public class DirectoryActorStorage : IActorStorage
    {
        private const string Extension = ".state";

        private readonly string path;
        private readonly IStorageStreamTransform storageStreamTransform;

        public DirectoryActorStorage(string path, IStorageStreamTransform storageStreamTransform = null)
        {
            if (path == null)
                throw new ArgumentNullException("path");

            this.path = path;
            this.storageStreamTransform = storageStreamTransform ?? new IdentityStorageStreamTransform();
            Directory.CreateDirectory(path);
        }

        public IActorState GetStorageFor(string actorName, string initiatingMessageType = null)
        {
            var file = new ActorStateFile(actorName, Path.Combine(this.path, actorName + Extension), this.storageStreamTransform);
            if (initiatingMessageType != null)
                file.SaveInitiatingMessageType(initiatingMessageType);
            return file;
        }

        /// <summary>
        /// Gets the state files in the directory, leaving out the temporaries of a save.
        /// </summary>
        public IList<IActorState> GetAll()
        {
            return Directory.GetFiles(this.path, "*" + Extension)
                .Where(f => Path.GetExtension(f) == Extension)
                .Select(f => (IActorState)new ActorStateFile(f, this.storageStreamTransform))
                .ToList();
        }
    }
}
