using System;
using System.IO;
using System.Linq;
using Pipefish.Util;
using Pipefish.Util.Storage;

namespace Pipefish.Persistence.Filesystem
{
    /// <summary>
    /// Stores the state of an actor in a file.
    /// </summary>
    class ActorStateFile : IActorState
    {
        private readonly string path;
        private readonly IStorageStreamTransform sst;

        /// <summary>
        /// Initialises a new instance of the <see cref="ActorStateFile"/> class from an existing file.
        /// </summary>
        /// <param name="path">The filesystem path from which to deserialize the state.</param>
        /// <param name="sst">Transform to be applied to the working stream.</param>
        public ActorStateFile(string path, IStorageStreamTransform sst)
        {
            if (path == null)
                throw new ArgumentNullException("path");
            if (sst == null)
                throw new ArgumentNullException("sst");
            this.path = path;
            this.sst = sst;
            // This constructor reads the file straight away and throws if it is missing or
            // unreadable; the name and message type come from that file.
            var state = Deserialize();
            this.ActorName = state.ActorName;
            this.InitiatingMessageType = state.InitiatingMessageType;
        }

        /// <summary>
        /// Initialises a new instance of the <see cref="ActorStateFile"/> class.
        /// </summary>
        /// <param name="actorName">The actor name.</param>
        /// <param name="path">The filesystem path from which to deserialize the state.</param>
        /// <param name="storageStreamTransform">Transform to be applied to the working stream.</param>
        public ActorStateFile(string actorName, string path, IStorageStreamTransform storageStreamTransform)
        {
            if (actorName == null)
                throw new ArgumentNullException("actorName");
            if (path == null)
                throw new ArgumentNullException("path");
            if (storageStreamTransform == null)
                throw new ArgumentNullException("storageStreamTransform");
            this.ActorName = actorName;
            this.path = path;
            // Nothing is read from disk here; TryLoad returns null until the first Save.
            this.sst = storageStreamTransform;
        }

        public void SaveInitiatingMessageType(string value)
        {
            if(value == null)
                throw new ArgumentNullException("value");
            this.InitiatingMessageType = value;
        }

        public string ActorName { get; private set; }

        /// <summary>
        /// A reference to the type of message that led to the initialisation of the instance.
        /// </summary>
        public string InitiatingMessageType { get; private set; }

        /// <summary>
        /// Attempts to load the state from the underlying filesystem.
        /// </summary>
        /// <returns>Null or the loaded state dictionary.</returns>
        public ActorStateDictionary TryLoad()
        {
            // A missing file means no state is stored yet, which is a normal case and not an
            // error.
            if (!File.Exists(path))
                return null;
            return Deserialize().Data;
        }

        private ActorState Deserialize()
        {
            using (var fs = File.OpenRead(path))
            using (var store = sst.CreateReadStream(fs))
            using (var sr = new StreamReader(store))
            {
                return Json.Deserialize<ActorState>(sr);
            }
        }

        /// <summary>
        /// Saves the current dictionary to the filesystem, replacing any previous state file.
        /// </summary>
        public void Save(ActorStateDictionary state)
        {
            // A fresh suffix keeps concurrent or leftover temporary files from colliding.
            var guid = Guid.NewGuid().ToString("N");
            var wrpath = path + ".wr" + guid;

            // The full state is written to a side file first, so a crash mid-write leaves the
            // previous state file intact.
            using (var ws = File.Create(wrpath))
            using (var transformed = sst.CreateWriteStream(ws))
            using (var sw = new StreamWriter(transformed))
            {
                var actor = new ActorState() { ActorName = ActorName, Data = state, InitiatingMessageType = InitiatingMessageType };
                Json.Serialize(sw, actor);
            }
            if (File.Exists(path))
            {
                var bkpath = path + ".bk" + guid;
                // File.Replace swaps the new file in atomically on the same volume, and it needs
                // the target to exist, hence the Move branch below.
                File.Replace(wrpath, path, bkpath);
                File.Delete(bkpath);
            }
            else
            {
                File.Move(wrpath, path);
            }
        }

        /// <summary>
        /// Deletes the state file from the underlying store.
        /// </summary>
        public void Remove()
        {
            if (File.Exists(path))
                File.Delete(path);
        }
    }
}
