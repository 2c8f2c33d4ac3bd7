/*
 * Exercises the Supervised aspect: which sender becomes the supervisor and receives StartedEvent,
 * notifications and a CompletionEvent; how an operation made of sent items completes or fails; and
 * how cancellation and process timeouts end a process. It also covers how a transient actor
 * reports on each message. Boss stands at the top and records every message it gets. Worker and
 * Helper act as items, with behaviours chosen by a string or a flag, while Manager is itself
 * supervised and supervises its items through the operation "op". Tests send from "Boss" or
 * anonymously through TestSpace.Tell, then poll Boss's queue or a RecordingInspector.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Pipefish.Core;
using Pipefish.Messages.Supervision;
using Pipefish.Supervision;
using Xunit;

namespace Pipefish.Tests
{
    public class SupervisionTests
    {
        public class Work : IMessage { }

        public class Answer : IMessage
        {
            public Answer(string text) { this.Text = text; }
            public string Text { get; private set; }
        }

        public class Go : IMessage
        {
            /// <summary>
            /// The workers the Manager sends Work to, in order; the first one begins the operation.
            /// </summary>
            public Go(params ActorId[] workers) { this.Workers = workers; }
            public ActorId[] Workers { get; private set; }
        }

        /// <summary>
        /// The top supervisor: records what reaches it and answers a notification that asks.
        /// </summary>
        class Boss : Actor
        {
            public readonly ConcurrentQueue<Message> Received = new ConcurrentQueue<Message>();

            public override Task OnReceivingAsync(Message message)
            {
                this.Received.Enqueue(message);
                // The NotifiedEvent reply to the "ask" notification is what the Worker's
                // NotifyAsync awaits before it can succeed.
                if (message.Body is Answer answer && answer.Text == "ask")
                    this.Space.Send(message.Reply(new NotifiedEvent()));
                return Task.CompletedTask;
            }

            public T Single<T>(ActorId from) where T : IMessage
            {
                // Single throws unless exactly one matching message came from that sender, so
                // callers also check that no result was sent twice.
                return this.Received.Where(m => m.From == from && m.Body is T).Select(m => (T)m.Body).Single();
            }
        }

        /// <summary>
        /// An item actor whose handling of Work is chosen by the behaviour string; a value with no
        /// case, such as "wait", does nothing, so the process stays open until it is cancelled or
        /// times out.
        /// </summary>
        class Worker : Actor, IReceiveAsync<Work>
        {
            private readonly string behaviour;
            public readonly Supervised Supervised;
            public readonly ManualResetEventSlim Gate = new ManualResetEventSlim();
            /// <summary>
            /// Incremented with Interlocked and read by tests while they poll from another thread.
            /// </summary>
            public int Received;

            public Worker(string behaviour, Action<SupervisionConfiguration> configure = null)
            {
                this.behaviour = behaviour;
                // configure is null for most workers and only sets timeouts and handlers for the
                // timeout test.
                this.Supervised = new Supervised(configure);
                this.RegisterAspect(this.Supervised);
            }

            public async Task ReceiveAsync(Work work)
            {
                Interlocked.Increment(ref this.Received);
                switch (this.behaviour)
                {
                    case "succeed": this.Supervised.Succeed(); break;
                    case "answer": this.Supervised.Succeed(new Answer("done")); break;
                    case "throw": throw new InvalidOperationException("boom");
                    // "block" never succeeds, while "gate" succeeds once the gate is set.
                    case "block": this.Gate.Wait(); break;
                    case "gate": this.Gate.Wait(); this.Supervised.Succeed(); break;
                    // Shortens the process timeout to one second without succeeding, so the
                    // process ends by timeout.
                    case "update": this.Supervised.UpdateProcessTimeout(TimeSpan.FromSeconds(1)); break;
                    case "notify":
                        this.Supervised.Notify(new Answer("half"));
                        // The synchronous Notify is sent first, so Boss sees "half" before "ask";
                        // succeeding waits for Boss's reply to "ask".
                        await this.Supervised.NotifyAsync(new Answer("ask"));
                        this.Supervised.Succeed();
                        break;
                }
            }
        }

        /// <summary>
        /// Replies to work directly, or starts on it and ignores cancellation.
        /// </summary>
        class Helper : Actor, IReceive<Work>, IReceive<CancelCommand>
        {
            private readonly bool stubborn;
            public int Received;

            public Helper(bool stubborn) { this.stubborn = stubborn; }

            public void Receive(Work work)
            {
                Interlocked.Increment(ref this.Received);
                var message = work.GetMessage();
                if (this.stubborn)
                    this.Send(message.From, new StartedEvent(message.Id));
                else
                    this.Space.Send(message.Reply(new Answer("direct")));
            }

            /// <summary>
            /// Accepts cancellation and does nothing, so a supervisor waiting on this item can only
            /// time out.
            /// </summary>
            public void Receive(CancelCommand cancel) { }
        }

        /// <summary>
        /// Sends work to each worker as operation "op", the first by BeginOperation and the rest by
        /// ExtendCurrentOperation, after an empty operation; succeeds once "op" completes.
        /// </summary>
        class Manager : Actor, IReceive<Go>, IReceive<Answer>
        {
            public readonly Supervised Supervised;

            public Manager(Action<SupervisionConfiguration, OperationConfiguration> configure = null)
            {
                // Every Manager succeeds once "op" completes; the caller's extra configuration is
                // applied after that handler is set up.
                this.Supervised = new Supervised(c =>
                {
                    var op = c.Operation("op");
                    op.OnCompletion(() => this.Supervised.Succeed());
                    configure?.Invoke(c, op);
                });
                this.RegisterAspect(this.Supervised);
            }

            public void Receive(Go go)
            {
                // An operation with no items; the completion test's log shows it completing before
                // any item answers.
                this.Supervised.BeginOperation("empty");
                // Send returns the message, whose Id is what the operation tracks as an item.
                var ids = go.Workers.Select(w => this.Send(w, new Work()).Id).ToList();
                // The first id begins "op" and the rest extend it; with a single worker the
                // extension list is empty.
                this.Supervised.BeginOperation("op", ids[0]);
                this.Supervised.ExtendCurrentOperation(ids.Skip(1).ToList());
            }

            /// <summary>
            /// Answers from items arrive here too and need no handling beyond being received.
            /// </summary>
            public void Receive(Answer answer) { }
        }

        [Fact]
        public void TheFirstSenderIsTheSupervisorAndGetsStartedAndTheResult()
        {
            var inspector = new RecordingInspector();
            using var test = new TestSpace(inspectors: inspector).Start();
            var boss = new Boss();
            test.Attach("Boss", boss);
            // ForAnonymous is told its work without a sender, so no supervisor should get its
            // result.
            var workerId = test.Attach("Worker", new Worker("answer"));
            var anonymousId = test.Attach("ForAnonymous", new Worker("succeed"));

            test.Tell(workerId, new Work(), from: "Boss");
            test.Tell(anonymousId, new Work());

            // Boss gets two messages, the StartedEvent and the Answer result; the two workers have
            // left the space after succeeding, leaving Boss and the Clock.
            TestSpace.WaitUntil(() => boss.Received.Count == 2 && test.Space.DescribeActors().Count == 2);
            // The Work as the worker received it supplies the Id that both the StartedEvent and
            // the result must refer to.
            var work = inspector.Received.Single(r => r.Item2.To == workerId && r.Item2.Body is Work).Item2;
            Assert.Equal(work.Id, boss.Single<StartedEvent>(workerId).InitiatingMessageId);
            var result = boss.Received.Last();
            Assert.Equal("done", ((Answer)result.Body).Text);
            Assert.Equal(work.Id, result.TryGetInReplyTo());
            // No message went to the Anonymous sender, so an anonymous requester gets neither
            // StartedEvent nor result.
            Assert.DoesNotContain(inspector.Sent, m => m.To.Name == "Anonymous");
        }

        [Fact]
        public void AnOperationCompletesOnceEveryItemHasAnswered()
        {
            using var test = new TestSpace().Start();
            var log = new ConcurrentQueue<string>();
            var boss = new Boss();
            test.Attach("Boss", boss);
            var first = test.Attach("First", new Worker("succeed"));
            var second = test.Attach("Second", new Helper(stubborn: false));
            // Second is a Helper that replies with an Answer directly, and that reply still
            // completes its item.
            var managerId = test.Attach("Manager", new Manager((c, op) =>
            {
                c.Operation("empty").OnCompletion(() => log.Enqueue("empty done"));
                c.OnOperationItemCompletion((o, id) => log.Enqueue(o + " item"));
                op.OnItemCompletion(id => log.Enqueue("op own item"));
                op.OnCompletion(() => log.Enqueue("op done"));
            }));

            test.Tell(managerId, new Go(first, second), from: "Boss");

            TestSpace.WaitUntil(() => boss.Received.Any(m => m.Body is CompletionEvent));
            Assert.Equal(CompletionStatus.Completed, boss.Single<CompletionEvent>(managerId).Status);
            // The empty operation completes first; for each of the two items the general item
            // handler runs before the operation's own, and "op done" follows both.
            Assert.Equal(new[] { "empty done", "op item", "op own item", "op item", "op own item", "op done" }, log);
        }

        [Fact]
        public void FailedItemsGoToTheFailureHandlersInOrderAndFailTheSupervisorUnlessHandled()
        {
            using var test = new TestSpace().Start();
            var log = new ConcurrentQueue<string>();
            var boss = new Boss();
            test.Attach("Boss", boss);
            var thrower = test.Attach("Thrower", new Worker("throw"));
            var tolerant = test.Attach("Tolerant", new Manager((c, op) =>
            {
                // For each failed item the first-chance handler runs, then the general one, then
                // the operation's own, which handles it, so this manager still completes.
                c.OnOperationFirstChanceItemFailure((o, id, error) => { log.Enqueue("first"); return Intervention.NotHandled; });
                c.OnOperationItemFailure((o, id, error) => { log.Enqueue("general"); return Intervention.NotHandled; });
                op.OnItemFailure((id, error) => { log.Enqueue("op " + error.Message); return Intervention.Handled; });
            }));
            // Strict has no failure handlers, so its failed item fails the whole manager.
            var strict = test.Attach("Strict", new Manager());
            var direct = test.Attach("Direct", new Worker("throw"));

            // Nobody@Test is not attached, so sending Work to it fails as an item alongside the
            // thrower.
            test.Tell(tolerant, new Go(thrower, new ActorId("Nobody@Test")), from: "Boss");
            test.Tell(strict, new Go(test.Attach("Thrower2", new Worker("throw"))), from: "Boss");
            // A Worker with no manager above it fails itself with the thrown exception's message.
            test.Tell(direct, new Work(), from: "Boss");

            TestSpace.WaitUntil(() => boss.Received.Count(m => m.Body is CompletionEvent) == 3);
            Assert.Equal(CompletionStatus.Completed, boss.Single<CompletionEvent>(tolerant).Status);
            var items = log.ToArray();
            Assert.Equal(6, items.Length);
            // Each failure is expected to log three consecutive entries, but the two failures may
            // come in either order, so the operation's entries are sorted by length before
            // comparing.
            Assert.Equal(new[] { "first", "general", "first", "general" }, items.Where((e, i) => i % 3 != 2));
            Assert.Equal(
                new[] { "op The actor Nobody@Test is not attached to the activity space", "op boom" },
                items.Where((e, i) => i % 3 == 2).OrderByDescending(e => e.Length));

            var strictResult = boss.Single<CompletionEvent>(strict);
            Assert.Equal((CompletionStatus.Failed, "One or more items in the current operation failed."), (strictResult.Status, strictResult.Error.Message));
            var directResult = boss.Single<CompletionEvent>(direct);
            Assert.Equal((CompletionStatus.Failed, "boom"), (directResult.Status, directResult.Error.Message));
        }

        [Fact]
        public void AFailedOperationSendsItsResultOnceWhenItsLastItemCompletesLater()
        {
            var inspector = new RecordingInspector();
            using var test = new TestSpace(inspectors: inspector).Start();
            test.Attach("Boss", new Boss());
            var gated = new Worker("gate");
            var gatedId = test.Attach("Gated", gated);
            var thrower = test.Attach("Thrower", new Worker("throw"));
            var strict = test.Attach("Strict", new Manager());
            // True once the inspector has seen Strict finish handling a CompletionEvent from that
            // item.
            Func<ActorId, bool> completionHandled = from => inspector.Received.Any(r => r.Item2.To == strict && r.Item2.From == from && r.Item2.Body is CompletionEvent);

            test.Tell(strict, new Go(thrower, gatedId), from: "Boss");
            // The thrower's failure comes first and fails the operation while the gated item is
            // still running.
            TestSpace.WaitUntil(() => completionHandled(thrower));
            gated.Gate.Set();
            TestSpace.WaitUntil(() => completionHandled(gatedId));

            // Only one CompletionEvent left Strict, even though the gated item completed after the
            // failure.
            var result = Assert.Single(inspector.Sent, m => m.From == strict && m.Body is CompletionEvent);
            Assert.Equal(CompletionStatus.Failed, ((CompletionEvent)result.Body).Status);
        }

        [Fact]
        public void CancellationCancelsStartedItemsRevokesPendingOnesAndTimesOut()
        {
            using var test = new TestSpace().Start();
            var log = new ConcurrentQueue<string>();
            var boss = new Boss();
            test.Attach("Boss", boss);
            var waiter = new Worker("wait");
            var blocker = new Worker("block");
            var stubborn = new Helper(stubborn: true);
            Action<SupervisionConfiguration, OperationConfiguration> configure = (c, op) =>
            {
                c.OnCancelling(() => log.Enqueue("cancelling"));
                c.OnCancelled(() => log.Enqueue("cancelled"));
                c.OnCancellationTimeout(() => log.Enqueue("timed out"));
            };
            var polite = test.Attach("Polite", new Manager(configure));
            var patient = test.Attach("Patient", new Manager(configure));
            var blockerId = test.Attach("Blocker", blocker);
            // Blocker is kept busy on this earlier Work, so the Work that Polite later sends it is
            // still pending when cancellation arrives.
            test.Tell(blockerId, new Work());
            TestSpace.WaitUntil(() => blocker.Received == 1);

            test.Tell(polite, new Go(test.Attach("Waiter", waiter), blockerId), from: "Boss");
            test.Tell(patient, new Go(test.Attach("Stubborn", stubborn)), from: "Boss");
            TestSpace.WaitUntil(() => waiter.Received == 1 && stubborn.Received == 1);
            // The deadline is a minute away, well beyond what Polite's items need to end.
            test.Tell(polite, new CancelCommand(DateTime.UtcNow.AddMinutes(1)), from: "Boss");
            TestSpace.WaitUntil(() => boss.Received.Any(m => m.Body is CompletionEvent));
            Assert.Equal(CompletionStatus.Cancelled, boss.Single<CompletionEvent>(polite).Status);
            Assert.Equal(new[] { "cancelling", "cancelled" }, log);

            // Stubborn ignores cancellation, so the one-second deadline passes and the process
            // ends as CancellationTimedOut.
            test.Tell(patient, new CancelCommand(DateTime.UtcNow.AddSeconds(1)), from: "Boss");
            TestSpace.WaitUntil(() => boss.Received.Count(m => m.Body is CompletionEvent) == 2);
            Assert.Equal(CompletionStatus.CancellationTimedOut, boss.Single<CompletionEvent>(patient).Status);
            Assert.Equal(new[] { "cancelling", "cancelled", "cancelling", "timed out" }, log);
            blocker.Gate.Set();
            // Blocker only ever counted its first Work; the one sent by Polite never reached it.
            Assert.Equal(1, blocker.Received);
        }

        [Fact]
        public void AnActorFailsWhenItsProcessTimesOut()
        {
            using var test = new TestSpace().Start();
            var log = new ConcurrentQueue<string>();
            var boss = new Boss();
            test.Attach("Boss", boss);
            // A worker that never succeeds, given a one-second process timeout and a timeout
            // handler through its configuration.
            var configured = test.Attach("Configured", new Worker("wait", c =>
            {
                c.ProcessTimeout = TimeSpan.FromSeconds(1);
                c.OnProcessTimeout(() => log.Enqueue("timed out"));
            }));
            // This one sets its timeout while handling Work, through UpdateProcessTimeout.
            var updated = test.Attach("Updated", new Worker("update"));

            test.Tell(configured, new Work(), from: "Boss");
            test.Tell(updated, new Work(), from: "Boss");

            TestSpace.WaitUntil(() => boss.Received.Count(m => m.Body is CompletionEvent) == 2);
            foreach (var worker in new[] { configured, updated })
            {
                var result = boss.Single<CompletionEvent>(worker);
                Assert.Equal((CompletionStatus.Failed, "The process timed out"), (result.Status, result.Error.Message));
            }
            // Only the configured worker registered the handler, so "timed out" is logged once.
            Assert.Equal(new[] { "timed out" }, log);
        }

        class Transient : TransientActor, IReceive<Work>
        {
            /// <summary>
            /// Registers Supervised with no configuration; receiving Work does nothing else.
            /// </summary>
            public Transient() { this.RegisterAspect(new Supervised()); }
            public void Receive(Work work) { }
        }

        [Fact]
        public void ATransientActorCompletesAfterEveryMessageAndStays()
        {
            using var test = new TestSpace().Start();
            var boss = new Boss();
            test.Attach("Boss", boss);
            var transient = test.Attach("Transient", new Transient());

            test.Tell(transient, new Work(), from: "Boss");
            test.Tell(transient, new Work(), from: "Boss");

            TestSpace.WaitUntil(() => boss.Received.Count == 2);
            // Both messages at Boss are Completed CompletionEvents, one per Work; the cast shows
            // that no StartedEvent arrived.
            Assert.All(boss.Received, m => Assert.Equal(CompletionStatus.Completed, ((CompletionEvent)m.Body).Status));
            // Unlike the workers above, the transient actor is still attached after completing.
            Assert.Contains(test.Space.DescribeActors(), a => a.Id == transient);
        }

        [Fact]
        public void NotificationsReachTheSupervisorAndNotifyAsyncAwaitsItsReply()
        {
            using var test = new TestSpace().Start();
            var boss = new Boss();
            test.Attach("Boss", boss);
            var worker = test.Attach("Worker", new Worker("notify"));

            test.Tell(worker, new Work(), from: "Boss");

            TestSpace.WaitUntil(() => boss.Received.Any(m => m.Body is CompletionEvent));
            // Boss sees StartedEvent first, then both notifications in order, then the completion;
            // bodies other than Answer and CompletionEvent are shown by their MessageType.
            Assert.Equal(
                new[] { "StartedEvent", "half", "ask", "Completed" },
                boss.Received.Select(m => m.Body is Answer a ? a.Text : m.Body is CompletionEvent c ? c.Status.ToString() : m.MessageType));
        }
    }
}
