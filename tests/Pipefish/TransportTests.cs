/*
 * Tests ClientBuffer, the per-space subscription that a DirectoryMessageStore hands messages to,
 * together with the store's on-disc queue. Batches are handed out in order and repeated until they
 * are released, and expired messages are dropped and reported. Messages beyond the buffer stay on
 * disc, where they can still be revoked. Taken but unconfirmed messages come back after a restart,
 * and a subscriber that keeps delivering does not starve a later one. Remote wraps one buffer for
 * the space "Remote" over a temporary folder; the last test checks ConnectionStatus flags and JSON
 * names.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Pipefish.Core;
using Pipefish.Messages.Delivery;
using Pipefish.Transport;
using Pipefish.Transport.Filesystem;
using Pipefish.Util;
using Xunit;

namespace Pipefish.Tests
{
    public class TransportTests
    {
        /// <summary>
        /// A client buffer for the space "Remote", subscribed to a store in a temporary folder.
        /// </summary>
        sealed class Remote : IDisposable
        {
            public readonly string Folder;
            public readonly DirectoryMessageStore Store;
            public readonly ClientBuffer Buffer;

            public Remote(string folder = null)
            {
                this.Folder = folder ?? Path.Combine(Path.GetTempPath(), "pipefish-" + Guid.NewGuid().ToString("N"));
                this.Store = new DirectoryMessageStore(this.Folder);
                this.Buffer = new ClientBuffer("Remote", this.Store);
                // Once subscribed, the buffer receives the messages stored for Receiver@Remote.
                this.Store.Subscribe(this.Buffer);
            }

            public Message Send(string text, TimeSpan? ttl = null, bool isTracked = false, string to = "Receiver@Remote")
            {
                var message = new Message(new ActorId("Sender@Local"), new ActorId(to), new Note(text));
                if (ttl.HasValue)
                    message.SetExpiresAt(DateTime.UtcNow + ttl.Value);
                message.SetIsTracked(isTracked);
                this.Store.Store(message);
                return message;
            }

            public string[] Dequeue(int maximum = 200, int waitMilliseconds = 0)
            {
                return Texts(this.Buffer.Dequeue(maximum, TimeSpan.FromMilliseconds(waitMilliseconds)));
            }

            public void Release()
            {
                // Dequeues without waiting to get the current batch back, then releases it so that
                // later messages can be handed out.
                this.Buffer.ReleaseLastBatch(this.Buffer.Dequeue(200, TimeSpan.Zero));
            }

            public string[] Files(string pattern)
            {
                // Looks in the Remote queue folder and keeps only names ending in the pattern's
                // suffix, so "*.pf" counts only files ending in .pf.
                return Directory.GetFiles(Path.Combine(this.Folder, "Remote"), pattern).Where(f => f.EndsWith(pattern.TrimStart('*'))).ToArray();
            }

            public void Dispose()
            {
                this.Store.Dispose();
                try { Directory.Delete(this.Folder, true); } catch (IOException) { }
            }
        }

        static string[] Texts(IEnumerable<Message> messages)
        {
            return messages.Select(m => ((Note)m.Body).Text).ToArray();
        }

        [Fact]
        public void DequeueHandsOutTheSameBatchInOrderUntilItIsReleased()
        {
            using var remote = new Remote();
            remote.Send("1");
            remote.Send("2");
            remote.Send("3");

            Assert.Equal(new[] { "1", "2" }, remote.Dequeue(2));
            // The same first two come back because the batch has not been released.
            Assert.Equal(new[] { "1", "2" }, remote.Dequeue(2));
            remote.Release();
            Assert.Equal(new[] { "3" }, remote.Dequeue(2));
            remote.Release();
            var stopwatch = Stopwatch.StartNew();
            // With nothing left, Dequeue waits out its 200 ms before returning empty; the check
            // allows 50 ms less.
            Assert.Empty(remote.Dequeue(2, 200));
            Assert.True(stopwatch.ElapsedMilliseconds >= 150);
        }

        [Fact]
        public void ExpiredMessagesAreNotDequeuedButConfirmedCountedAndReported()
        {
            using var remote = new Remote();
            // A second buffer for the space Local, where the failure report for a tracked message
            // from Sender@Local is addressed.
            var local = new ClientBuffer("Local", remote.Store);
            remote.Store.Subscribe(local);
            var late = remote.Send("late", TimeSpan.FromMilliseconds(200), isTracked: true);
            remote.Send("fresh");
            // Lets the 200 ms lifetime of "late" lapse before anything is dequeued.
            Thread.Sleep(300);

            Assert.Equal(new[] { "fresh" }, remote.Dequeue());
            Assert.Equal(1, remote.Buffer.CountExpiredSinceLastSuccessfulConnection);
            Assert.Single(remote.Files("*.pf.read"));
            var failure = (DeliveryFailureEvent)local.Dequeue(1, TimeSpan.FromSeconds(1)).Single().Body;
            Assert.Equal(late.Id, failure.FailedMessage.Id);
            remote.Release();
            // Releasing a batch counts as a successful connection and resets the expiry count to
            // 0.
            Assert.Equal(0, remote.Buffer.CountExpiredSinceLastSuccessfulConnection);

            // One message expires after being dequeued in the unreleased last batch, and another
            // while still buffered; CheckExpiry counts both, and neither is handed out again.
            remote.Send("in last batch", TimeSpan.FromSeconds(1));
            Assert.Equal(new[] { "in last batch" }, remote.Dequeue());
            remote.Send("in buffer", TimeSpan.FromSeconds(1));
            Thread.Sleep(1200);
            remote.Buffer.CheckExpiry();
            Assert.Equal(2, remote.Buffer.CountExpiredSinceLastSuccessfulConnection);
            Assert.Empty(remote.Dequeue());
        }

        [Fact]
        public void AFullBufferLeavesMessagesOnDiscToRevokeOrHandOverInOrder()
        {
            using var remote = new Remote();
            var dequeued = remote.Send("0");
            Assert.Equal(new[] { "0" }, remote.Dequeue(1));
            // Taking "0" leaves the buffer empty; of the next 103 messages it holds 100, and the
            // other 3 stay as .pf files on disc.
            var sent = Enumerable.Range(1, 103).Select(i => remote.Send(i.ToString())).ToList();

            Assert.Equal(100, remote.Buffer.BufferedMessageCount);
            Assert.Equal(3, remote.Files("*.pf").Length);
            Message revoked;
            // A message already in a dequeued batch cannot be revoked, while a buffered one
            // (sent[0]) and one on disc (sent[100], text "101") can.
            Assert.False(remote.Store.TryRevoke(dequeued.Id, out revoked));
            Assert.True(remote.Store.TryRevoke(sent[0].Id, out revoked));
            Assert.True(remote.Store.TryRevoke(sent[100].Id, out revoked));
            Assert.Equal("101", ((Note)revoked.Body).Text);

            remote.Release();
            // After "0" is released, the buffer hands out 2 to 100, since 1 was revoked.
            Assert.Equal(Enumerable.Range(2, 99).Select(i => i.ToString()), remote.Dequeue());
            remote.Release();
            // The freed room pulls the remaining disc messages into the buffer in order, skipping
            // the revoked "101", which leaves "102" and "103".
            TestSpace.WaitUntil(() => remote.Buffer.BufferedMessageCount == 2);
            Assert.Equal(new[] { "102", "103" }, remote.Dequeue());
        }

        [Fact]
        public void AfterARestartTakenMessagesThatWereNotConfirmedAreHandedOverAgain()
        {
            var before = new Remote();
            var confirmed = before.Send("confirmed");
            before.Send("taken");
            Assert.Equal(new[] { "confirmed", "taken" }, before.Dequeue());
            // Only "confirmed" is confirmed as accepted before the store is disposed, and the
            // folder is kept.
            before.Store.ConfirmAccepted(confirmed);
            before.Store.Dispose();

            using var after = new Remote(before.Folder);
            // "taken" was handed out but never confirmed, so the new store over the same folder
            // delivers it again.
            Assert.Equal(new[] { "taken" }, after.Dequeue());
        }

        /// <summary>
        /// Buffers from the start, then stores another message for itself with every one it takes,
        /// so that it always has something to deliver.
        /// </summary>
        class Greedy : IMessageStoreSubscription
        {
            private readonly IMessageStore store;
            /// <summary>
            /// The subscription refuses messages until the test opens it, so the Remote messages
            /// are queued first.
            /// </summary>
            public volatile bool Open;

            public Greedy(IMessageStore store) { this.store = store; }
            public string Name { get { return "Greedy"; } }
            public bool CanAccept { get { return this.Open; } }

            public void Accept(Message message)
            {
                // Confirms each message and stores a copy of it, so Greedy always has another
                // message waiting.
                this.store.ConfirmAccepted(message);
                this.store.Store(new Message(message.From, message.To, message.Body));
            }

            public bool TryRevoke(Guid messageId, out Message revokedMessage)
            {
                revokedMessage = null;
                return false;
            }
        }

        [Fact]
        public void ASubscriptionBufferingOnDiscIsServedWhileAnEarlierOneKeepsDelivering()
        {
            var folder = Path.Combine(Path.GetTempPath(), "pipefish-" + Guid.NewGuid().ToString("N"));
            using var store = new DirectoryMessageStore(folder);
            var greedy = new Greedy(store);
            store.Subscribe(greedy);
            var buffer = new ClientBuffer("Remote", store);
            store.Subscribe(buffer);
            // 101 messages, one more than the buffer holds, so "100" stays on disc.
            for (var i = 0; i <= 100; i++)
                store.Store(new Message(new ActorId("Sender@Local"), new ActorId("Receiver@Remote"), new Note(i.ToString())));
            greedy.Open = true;
            store.Store(new Message(new ActorId("Sender@Local"), new ActorId("Receiver@Greedy"), new Note("again")));

            // Releasing the first 100 frees room; "100" must then move from disc to the buffer
            // despite Greedy's endless traffic.
            buffer.ReleaseLastBatch(buffer.Dequeue(100, TimeSpan.Zero));
            TestSpace.WaitUntil(() => buffer.BufferedMessageCount == 1);
            Assert.Equal(new[] { "100" }, Texts(buffer.Dequeue(1, TimeSpan.Zero)));
        }

        [Fact]
        public void ConnectionStatusTellsConnectedAndStartedAndSerialisesInCamelCase()
        {
            var now = DateTimeOffset.UtcNow;
            var earlier = now.AddMinutes(-1);
            // Each case gives the last success and failure times and the expected IsConnected and
            // HasStarted: connected when the latest time known is a success, started when either
            // time is set.
            var cases = new[]
            {
                (success: (DateTimeOffset?)null, failure: (DateTimeOffset?)null, connected: false, started: false),
                (now, null, true, true),
                (null, now, false, true),
                (now, earlier, true, true),
                (earlier, now, false, true)
            };
            foreach (var c in cases)
            {
                var status = new ConnectionStatus("channel", "status", "log", 0, 0, c.success, c.failure);
                Assert.Equal((c.connected, c.started), (status.IsConnected, status.HasStarted));
            }

            // Buffered count 3, expired count 2, and only a success time.
            var json = Json.Serialize(new ConnectionStatus("channel", "status", "log", 3, 2, now));
            Assert.Contains("\"isConnected\":true", json);
            Assert.Contains("\"hasStarted\":true", json);
            Assert.Contains("\"bufferedMessageCount\":3", json);
            Assert.Contains("\"countExpiredSinceLastSuccessfulConnection\":2", json);
        }
    }
}
