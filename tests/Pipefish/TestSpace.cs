/*
 * Gives tests a running ActivitySpace named Test. Its messages queue in a DirectoryMessageStore
 * and its persistent actors keep state in DirectoryActorStorage, both under one folder, and a
 * Clock is attached by default. A test can Stop one instance and build another over the same
 * Folder to act as a process restart; Dispose stops the space and deletes the folder. Persistent
 * actors are attached through Attach so they get storage before joining the space. Note and
 * RecordingInspector are the shared body and inspector the tests use.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using Pipefish.Core;
using Pipefish.Hosting;
using Pipefish.Persistence.Filesystem;
using Pipefish.Standard;
using Pipefish.Transport.Filesystem;
using Pipefish.WellKnown.Timing;

namespace Pipefish.Tests
{
    /// <summary>
    /// A running ActivitySpace over a DirectoryMessageStore and actor storage in a temporary
    /// folder, optionally with a Clock.
    /// </summary>
    public sealed class TestSpace : IDisposable
    {
        public TestSpace(bool withClock = true, string folder = null, params IMessageInspector[] inspectors)
        {
            // A new folder is made for each instance unless one is passed, as a restarted space
            // passes the earlier Folder to reuse its queues and state.
            this.Folder = folder ?? Path.Combine(Path.GetTempPath(), "pipefish-" + Guid.NewGuid().ToString("N"));
            this.Store = new DirectoryMessageStore(Path.Combine(this.Folder, "queues"));
            this.Storage = new DirectoryActorStorage(Path.Combine(this.Folder, "state"));
            this.Space = new ActivitySpace("Test", this.Store, inspectors);
            if (withClock)
            {
                var clock = new Clock();
                // The Clock's own Dispose is used as its shutdown action.
                this.Attach("Clock", clock, clock.Dispose);
            }
        }

        public string Folder { get; private set; }

        public DirectoryMessageStore Store { get; private set; }

        public DirectoryActorStorage Storage { get; private set; }

        public ActivitySpace Space { get; private set; }

        public ActorId Attach(string name, IActor actor, Action shutDownAction = null)
        {
            // The storage is named after the actor, the same name that SavedCount reads, and it is
            // attached before the space takes the actor.
            if (actor is IPersistentActor persistent)
                persistent.AttachStorage(this.Storage.GetStorageFor(name));
            this.Space.Attach(name, actor, shutDownAction);
            return actor.Id;
        }

        /// <summary>
        /// Sends a body from outside any actor.
        /// </summary>
        public void Tell(ActorId to, IMessage body, string from = "Anonymous")
        {
            // from names a well-known actor of this space; by default the body comes from
            // "Anonymous".
            this.Space.Send(new Message(this.Space.WellKnownActorId(from), to, body));
        }

        public TestSpace Start()
        {
            this.Space.Start();
            return this;
        }

        /// <summary>
        /// Stops the space and its store but keeps the folder, as a process that ends would.
        /// </summary>
        public void Stop()
        {
            // The space is disposed before the store it was built over; the folder is left on
            // disc.
            this.Space.Dispose();
            this.Store.Dispose();
        }

        public void Dispose()
        {
            this.Stop();
            // An IOException while deleting is ignored, so the folder can be left behind.
            try { Directory.Delete(this.Folder, true); } catch (IOException) { }
        }

        /// <summary>
        /// Polls every 20 ms and throws TimeoutException once a check fails after the deadline, 15
        /// seconds by default.
        /// </summary>
        public static void WaitUntil(Func<bool> condition, int seconds = 15)
        {
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.UtcNow > deadline)
                    throw new TimeoutException("The condition was not met in time");
                Thread.Sleep(20);
            }
        }
    }

    /// <summary>
    /// A body carrying a line of text.
    /// </summary>
    public class Note : IMessage
    {
        public Note(string text) { this.Text = text; }
        public string Text { get; private set; }
    }

    /// <summary>
    /// Records what the actors of a space receive and send.
    /// </summary>
    public class RecordingInspector : IMessageInspector
    {
        public readonly ConcurrentQueue<Tuple<IActor, Message, Exception>> Received = new ConcurrentQueue<Tuple<IActor, Message, Exception>>();
        public readonly ConcurrentQueue<Message> Sent = new ConcurrentQueue<Message>();
        public void OnReceiving(IActor actor, Message message) { }
        /// <summary>
        /// Each received message is stored with the receiving actor and any exception its handler
        /// threw, which is null otherwise.
        /// </summary>
        public void OnReceived(IActor actor, Message message, Exception exceptionIfThrown) { this.Received.Enqueue(Tuple.Create(actor, message, exceptionIfThrown)); }
        public void OnSending(IActor actor, Message message) { }
        /// <summary>
        /// Only completed sends are recorded; revoked sends are ignored.
        /// </summary>
        public void OnSent(IActor actor, Message message) { this.Sent.Enqueue(message); }
        public void OnSendRevoked(IActor actor, Message message) { }
    }
}
