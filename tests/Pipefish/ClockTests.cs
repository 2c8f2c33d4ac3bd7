/*
 * Tests the Clock well-known actor, which keeps pending timeouts and delivers each back to the
 * actor that set it. Sleeper sets a one-second timeout with a reminder on Arm and can complete
 * straight after. On Disarm it asks Clock to clear its timeouts for a reminder, and it records the
 * reminder of each TimeoutElapsedEvent it receives. One test checks that clearing applies only to
 * the sender's timeouts and that a timeout due to a completed actor fails delivery. The other
 * checks that a pending timeout kept in Clock's saved state fires after a restart.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using Pipefish.Core;
using Pipefish.Messages.Delivery;
using Pipefish.Messages.Timing;
using Pipefish.WellKnown.Timing;
using Xunit;

namespace Pipefish.Tests
{
    public class ClockTests
    {
        public class Arm : IMessage
        {
            public Arm(string reminder, bool thenLeave = false) { this.Reminder = reminder; this.ThenLeave = thenLeave; }
            public string Reminder { get; private set; }
            public bool ThenLeave { get; private set; }
        }

        public class Disarm : IMessage
        {
            public Disarm(string reminder) { this.Reminder = reminder; }
            public string Reminder { get; private set; }
        }

        class Sleeper : Actor, IReceive<Arm>, IReceive<Disarm>, IReceive<TimeoutElapsedEvent>
        {
            public readonly ConcurrentQueue<object> Woken = new ConcurrentQueue<object>();

            public void Receive(Arm arm)
            {
                // The reminder passed here comes back unchanged as the Reminder of the
                // TimeoutElapsedEvent.
                this.SetTimeout(TimeSpan.FromSeconds(1), arm.Reminder);
                if (arm.ThenLeave)
                    this.Complete();
            }

            public void Receive(Disarm disarm)
            {
                this.Send(this.Space.WellKnownActorId("Clock"), new ClearTimeoutsCommand(disarm.Reminder));
            }

            public void Receive(TimeoutElapsedEvent timeout)
            {
                this.Woken.Enqueue(timeout.Reminder);
            }
        }

        [Fact]
        public void TimeoutsComeBackWithTheirReminderAndAreClearedPerSender()
        {
            var inspector = new RecordingInspector();
            using var test = new TestSpace(inspectors: inspector).Start();
            Sleeper first = new Sleeper(), second = new Sleeper();
            var firstId = test.Attach("First", first);
            var secondId = test.Attach("Second", second);
            var goneId = test.Attach("Gone", new Sleeper());

            test.Tell(firstId, new Arm("wake"));
            test.Tell(secondId, new Arm("wake"));
            // First and Second both armed "wake", and clearing it for First leaves Second's
            // timeout in place, so clearing is scoped to the sender.
            test.Tell(firstId, new Disarm("wake"));
            test.Tell(firstId, new Arm("other"));
            // Gone completes right after arming, so its timeout later fires with no actor to
            // receive it.
            test.Tell(goneId, new Arm("wake", thenLeave: true));

            TestSpace.WaitUntil(() => first.Woken.Count == 1 && second.Woken.Count == 1);
            Assert.Equal(new object[] { "other" }, first.Woken);
            Assert.Equal(new object[] { "wake" }, second.Woken);

            // The inspector records what each actor receives, and Clock receiving a
            // DeliveryFailureEvent is how the failed delivery to Gone shows up.
            TestSpace.WaitUntil(() => inspector.Received.Any(r => r.Item1 is Clock && r.Item2.Body is DeliveryFailureEvent));
            // Single also shows that only one delivery failed, so the timeouts for First and
            // Second were delivered.
            var failure = inspector.Received.Single(r => r.Item2.Body is DeliveryFailureEvent);
            Assert.Equal(goneId, ((DeliveryFailureEvent)failure.Item2.Body).FailedMessage.To);
            Assert.Null(failure.Item3);
        }

        /// <summary>
        /// Disposing the first space shuts its Clock down, so the timeout fires once, in the second
        /// space, and nothing is left waiting on disc.
        /// </summary>
        [Fact]
        public void ATimeoutSetBeforeARestartFiresAfterIt()
        {
            var before = new TestSpace().Start();
            var sleeperId = before.Attach("Sleeper", new Sleeper());
            before.Tell(sleeperId, new Arm("wake"));
            // Waiting until Clock's saved data lists one pending timeout means the timeout is on
            // disc before the space is disposed.
            TestSpace.WaitUntil(() => before.Storage.GetStorageFor("Clock").TryLoad() is { } state
                && ((Clock.PendingTimeoutList)state["Actor.Data"]).PendingTimeouts.Count == 1);
            // The store is disposed last, as disposing it waits for its next read of the queues.
            using var beforeStore = before.Store;
            before.Space.Dispose();

            using var after = new TestSpace(folder: before.Folder);
            var sleeper = new Sleeper();
            // The Sleeper is reattached under the same name, so the reloaded timeout has an actor
            // to be delivered to.
            after.Attach("Sleeper", sleeper);
            after.Start();
            TestSpace.WaitUntil(() => sleeper.Woken.Count == 1);
            Assert.Equal(new object[] { "wake" }, sleeper.Woken);
            // Every subfolder of queues is searched, so a file left anywhere in it fails the test.
            Assert.Empty(Directory.GetFiles(Path.Combine(after.Folder, "queues"), "*", SearchOption.AllDirectories));
        }
    }
}
