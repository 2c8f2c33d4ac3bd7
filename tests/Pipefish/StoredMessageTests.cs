/*
 * Checks how a DirectoryMessageStore feeds messages into an ActivitySpace. Messages stored before
 * the space starts are delivered once it runs, and an expired tracked one is reported to its
 * sender as a delivery failure instead. After a restart over the same folder, only the message
 * that was never taken reaches the reader again. Reader records each note with its sender's name,
 * and each delivery failure's text, in one queue; a gate can hold it inside a receive.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Pipefish.Core;
using Pipefish.Messages.Delivery;
using Xunit;

namespace Pipefish.Tests
{
    public class StoredMessageTests
    {
        class Reader : Actor, IReceive<Note>, IReceive<DeliveryFailureEvent>
        {
            public readonly ConcurrentQueue<string> Read = new ConcurrentQueue<string>();
            /// <summary>
            /// When set, every note blocks the reader inside Receive until the gate is set, keeping
            /// that message in progress.
            /// </summary>
            public ManualResetEventSlim Gate;

            public void Receive(Note note)
            {
                this.Read.Enqueue(note.Text + " from " + note.GetMessage().From.Name);
                this.Gate?.Wait();
            }

            public void Receive(DeliveryFailureEvent failure)
            {
                this.Read.Enqueue(failure.Error.Message);
            }
        }

        static Message NoteMessage(string text, string from = "Writer")
        {
            // Both ends are addresses in the space named Test, so they reach the actors attached
            // there under these names.
            return new Message(new ActorId(from + "@Test"), new ActorId("Reader@Test"), new Note(text));
        }

        [Fact]
        public void MessagesStoredWhileTheSpaceIsNotRunningAreDeliveredUnlessExpired()
        {
            using var test = new TestSpace();
            test.Store.Store(NoteMessage("first"));
            var expired = NoteMessage("late");
            // Tracked, with an expiry 100 ms ahead; the 200 ms sleep lets it lapse before the
            // space starts, so its sender gets a DeliveryFailureEvent instead of the reader
            // getting the note.
            expired.SetExpiresAt(DateTime.UtcNow.AddMilliseconds(100));
            expired.SetIsTracked(true);
            test.Store.Store(expired);
            Thread.Sleep(200);

            // The writer is a Reader too, so it collects the failure report for the message it is
            // named as the sender of.
            Reader reader = new Reader(), writer = new Reader();
            test.Attach("Reader", reader);
            test.Attach("Writer", writer);
            test.Start();

            TestSpace.WaitUntil(() => reader.Read.Count == 1 && writer.Read.Count == 1);
            Assert.Equal(new[] { "first from Writer" }, reader.Read);
            Assert.Equal(new[] { "The message expired while waiting on disc." }, writer.Read);
        }

        [Fact]
        public async Task AfterARestartOnlyTheMessagesNotYetTakenAreDeliveredAgain()
        {
            var before = new TestSpace().Start();
            var blocked = new Reader { Gate = new ManualResetEventSlim() };
            before.Attach("Reader", blocked);
            before.Space.Send(NoteMessage("taken"));
            before.Space.Send(NoteMessage("waiting"));
            // The reader is now blocked inside "taken", and "waiting" has not been handed to it.
            TestSpace.WaitUntil(() => blocked.Read.Count == 1);
            // Stopping waits for the message in progress; it ends once nothing is scheduled.
            var stopping = Task.Run(before.Stop);
            // Gives Stop time to begin before the gate opens, so the stop really waits on the
            // message in progress.
            Thread.Sleep(200);
            blocked.Gate.Set();
            await stopping;

            using var after = new TestSpace(folder: before.Folder);
            var reader = new Reader();
            after.Attach("Reader", reader);
            after.Start();
            TestSpace.WaitUntil(() => reader.Read.Count == 1);
            // Waits a further half second so that a second delivery of "taken" would show up
            // before the assertion.
            Thread.Sleep(500);
            Assert.Equal(new[] { "waiting from Writer" }, reader.Read);
        }
    }
}
