/*
 * Stores messages as one file each, in a directory per destination space, and hands them to
 * subscriptions registered by space name. Store writes a message under an envelope name, renames
 * the file to .pf and passes the message with that path to the matching subscription. A background
 * thread started by the constructor calls each subscription's OnInterval in a loop. The subscriber
 * dictionary is shared with that thread and is guarded by sync.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.IO;
using System.Linq;
using System.Threading;
using JetBrains.Annotations;
using Pipefish.Core;
using Pipefish.Diagnostics;
using Pipefish.Transport;
using Pipefish.Util;
using Pipefish.Util.Storage;

namespace Pipefish.Transport.Filesystem
{
    public sealed class DirectoryMessageStore : IMessageStore, IDisposable
    {
        /// <summary>
        /// Header carrying the envelope name, which ConfirmAccepted uses to find the message's
        /// file.
        /// </summary>
        const string StorageEnvelopeHeader = "MessageStore-Envelope-NoFwd";

        [NotNull]
        readonly string path;
        readonly IStorageStreamTransform storageStreamTransform;
        /// <summary>
        /// Incremented atomically, so messages stored within the same clock tick still get distinct
        /// envelope names.
        /// </summary>
        int nextEnvelopeIncrement = 0;

        volatile bool running;
        volatile bool stopping;

        readonly Dictionary<string, DirectoryMessageStoreSubscription> subscribers = new Dictionary<string, DirectoryMessageStoreSubscription>();
        readonly object sync = new object();

        public DirectoryMessageStore(
            [NotNull] string path,
            IStorageStreamTransform storageStreamTransform = null)
        {
            if (path == null)
                throw new ArgumentNullException("path");

            this.path = path;
            this.storageStreamTransform = storageStreamTransform ?? new IdentityStorageStreamTransform();

            var thread = new Thread(this.ReadQueueFiles);

            // Set before Start so the flag is already true if Dispose waits on it right after
            // construction.
            running = true;
            thread.Start();
        }

        /// <inheritdoc />
        public void Subscribe(IMessageStoreSubscription subscription)
        {
            if (subscription == null)
                throw new ArgumentNullException("subscription");

            string queueDirectory = this.GetQueueDirectory(subscription.Name);

            lock (this.sync)
            {
                if (this.subscribers.ContainsKey(subscription.Name))
                    throw new ArgumentException("Space already subscribed to");

                this.subscribers.Add(
                    subscription.Name,
                    new DirectoryMessageStoreSubscription(
                        subscription,
                        queueDirectory,
                        this.storageStreamTransform,
                        this));
            }
        }

        /// <inheritdoc />
        public bool Unsubscribe(string space)
        {
            if (space == null)
                throw new ArgumentNullException("space");

            lock (this.sync)
                return this.subscribers.Remove(space);
        }

        public bool TryRevoke(Guid messageId, out Message revokedMessage)
        {
            Log.Debug("Trying to revoke message " + messageId);

            lock (this.sync)
            {
                foreach (var subscriber in this.subscribers.Values)
                {
                    // Once a subscription gives the message back, its stored file is deleted the
                    // same way as after delivery is confirmed.
                    if (subscriber.TryRevoke(messageId, out revokedMessage))
                    {
                        this.ConfirmAccepted(revokedMessage);
                        return true;
                    }
                }

                Log.Debug("Revocation failed");
                revokedMessage = null;
                return false;
            }
        }

        public void ConfirmAccepted([NotNull] Message message)
        {
            if (message == null)
                throw new ArgumentNullException("message");

            string envelope;
            // Ephemeral messages handed straight to a subscription never get this header, so there
            // is no file to delete.
            if (!message.Headers.TryGetValue(StorageEnvelopeHeader, out envelope))
            {
                Log.Debug("Message of type " + message.MessageType + " has no storage envelope, no work to do on confirm");
                return;
            }

            var queueDirectory = this.GetQueueDirectory(message.To.Space);
            var fileName = Path.Combine(queueDirectory, envelope + ".pf.read");
            File.Delete(fileName);
        }

        /// <inheritdoc />
        public void Store([NotNull] Message message)
        {
            if (message == null)
                throw new ArgumentNullException("message");

            //try get an ephemeral delivery
            if (message.TryGetIsEphemeral() == true)
            {
                Log.DebugFormat("Stored {0} from {1} to {2} (id: {3:N} isEphemeral: true)", message.MessageType, message.From, message.To, message.Id);

                lock (this.sync)
                {
                    DirectoryMessageStoreSubscription subscription;
                    if (subscribers.TryGetValue(message.To.Space, out subscription))
                    {
                        if (subscription.TryAcceptEphemeral(message)) return;
                    }
                }
            }

            // Sixteen hex digits of UTC ticks followed by eight digits of the counter, both fixed
            // width, so the names order by time and then by counter; for a counter value of 26 the
            // suffix is 0000001A.
            string envelope = DateTime.UtcNow.Ticks.ToString("X16") + Interlocked.Increment(ref this.nextEnvelopeIncrement).ToString("X8");

            Log.DebugFormat("Stored {0} from {1} to {2} (id: {3:N} env: {4})", message.MessageType, message.From, message.To, message.Id, envelope);

            // Set before serialization, so the stored JSON also carries the envelope.
            message.Headers[StorageEnvelopeHeader] = envelope;

            var queueDirectory = this.GetQueueDirectory(message.To.Space);
            var fileName = Path.Combine(queueDirectory, envelope);
            using (var fileStream = this.storageStreamTransform.CreateWriteStream(File.Create(fileName)))
            using (var writer = new StreamWriter(fileStream))
            {
                Json.Serialize(writer, message);
            }

            // The file is written under the plain envelope name and renamed to .pf only after the
            // writer is closed; the rename and the handoff to the subscription share the lock.
            lock (this.sync)
            {
                var lockFile = fileName + ".pf";
                File.Move(fileName, lockFile);

                DirectoryMessageStoreSubscription subscription;
                if (this.subscribers.TryGetValue(message.To.Space, out subscription))
                    subscription.Accept(message, lockFile);
            }
        }

        void ReadQueueFiles()
        {
            while (!this.stopping)
            {
                try
                {
                    IList<DirectoryMessageStoreSubscription> currentSubscribers;
                    // Copied under the lock, so OnInterval runs without holding it while
                    // subscriptions may change.
                    lock (this.sync)
                        currentSubscribers = this.subscribers.Values.ToList();

                    bool anythingDelivered = false;
                    foreach (var subscriber in currentSubscribers)
                        anythingDelivered |= subscriber.OnInterval();

                    // Sleeps only when no subscription reported a delivery, so a busy queue is
                    // polled again at once.
                    if (!anythingDelivered)
                        Thread.Sleep(TimeSpan.FromSeconds(5));
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Error while reading queues");
                    // After an error the loop waits longer and keeps going; it ends only when
                    // stopping is set.
                    Thread.Sleep(TimeSpan.FromSeconds(10));
                }
            }

            this.running = false;
        }

        [NotNull]
        string GetQueueDirectory([NotNull] string space)
        {
            var directory = Path.Combine(this.path, space);
            if (!Directory.Exists(directory))
                Directory.CreateDirectory(directory);
            return directory;
        }

        public void Dispose()
        {
            // Blocks until the reader loop sees stopping and clears running, which can take until
            // its current sleep of up to ten seconds ends.
            this.stopping = true;

            while (this.running)
                Thread.Sleep(20);
        }
    }
}
