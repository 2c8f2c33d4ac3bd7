/*
 * Checks that a persistent counter actor writes its data to directory storage after each message
 * it handles, that a new space over the same folder loads that data again, and that the saved data
 * is removed when the actor completes. It also checks that attaching such an actor straight to the
 * space, without storage, throws. Actors are attached through TestSpace, which gives persistent
 * actors their storage first. The tests poll the saved state with WaitUntil rather than reading it
 * once after the reply.
 */
using System;
using System.Threading.Tasks;
using Pipefish.Core;
using Xunit;

namespace Pipefish.Tests
{
    public class PersistentActorTests
    {
        public class Increment : IMessage { }

        public class Done : IMessage { }

        public class Count : IMessage
        {
            public Count(int value) { this.Value = value; }
            public int Value { get; private set; }
        }

        public class CounterData
        {
            public int Count { get; set; }
        }

        class Counter : PersistentActor<CounterData>, IReceive<Increment>, IReceive<Done>
        {
            public void Receive(Increment increment)
            {
                // When Data is still null, as for a fresh actor with nothing stored, the count
                // starts from 0, so the first increment yields 1.
                this.Data = new CounterData { Count = (this.Data?.Count ?? 0) + 1 };
                // Replies to the requester with the new count, which IncrementAsync reads as its
                // result.
                this.Space.Send(increment.GetMessage().Reply(new Count(this.Data.Count)));
            }

            public void Receive(Done done)
            {
                // After this the test expects the saved state to be gone and the actor to have
                // left the space.
                this.Complete();
            }
        }

        /// <summary>
        /// Loads the state kept under the actor's name and returns null when nothing is stored; the
        /// data sits under the key "Actor.Data".
        /// </summary>
        static int? SavedCount(TestSpace test)
        {
            var state = test.Storage.GetStorageFor("Counter").TryLoad();
            return state == null ? null : ((CounterData)state["Actor.Data"]).Count;
        }

        static async Task<int> IncrementAsync(TestSpace test, ActorId counter)
        {
            // Sends Increment and awaits the Count reply, giving up after 20 seconds.
            return (await test.Space.RequestAsync<Count>(counter, new Increment(), TimeSpan.FromSeconds(20))).Value;
        }

        [Fact]
        public async Task DataIsSavedAfterEachMessageAndSeenAgainAfterARestart()
        {
            var before = new TestSpace().Start();
            var counter = before.Attach("Counter", new Counter());
            Assert.Equal(1, await IncrementAsync(before, counter));
            TestSpace.WaitUntil(() => SavedCount(before) == 1);
            Assert.Equal(2, await IncrementAsync(before, counter));
            TestSpace.WaitUntil(() => SavedCount(before) == 2);
            // Stop keeps the folder, so the second space can read the queues and state left by the
            // first.
            before.Stop();

            using var after = new TestSpace(folder: before.Folder);
            // A fresh Counter attached under the same name picks up the count saved by the first
            // space, so its next increment answers 3 rather than 1.
            var restarted = after.Attach("Counter", new Counter());
            after.Start();
            Assert.Equal(3, await IncrementAsync(after, restarted));
            TestSpace.WaitUntil(() => SavedCount(after) == 3);

            after.Space.Send(new Message(after.Space.WellKnownActorId("Anonymous"), restarted, new Done()));
            // Only one actor remains, the Clock that TestSpace attaches by default.
            TestSpace.WaitUntil(() => SavedCount(after) == null && after.Space.DescribeActors().Count == 1);
        }

        [Fact]
        public void AttachingWithoutStorageFails()
        {
            using var test = new TestSpace(withClock: false);
            // Calls Space.Attach directly, bypassing TestSpace.Attach, which would have supplied
            // storage.
            var ex = Assert.Throws<InvalidOperationException>(() => test.Space.Attach("Counter", new Counter(), () => { }));
            Assert.Equal("Persistent actor requires storage to be attached before joining the activity space", ex.Message);
        }
    }
}
