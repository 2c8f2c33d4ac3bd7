/*
 * Tests CaptiveProcess, an aspect that runs an external process for a persistent actor and keeps
 * the process's status in the actor's saved state. Runner starts a /bin/sh script on Run, logs
 * output, error and exit lines through callbacks, and maps Wait, Kill and Done to TryWaitForExit,
 * Terminate and Complete, logging each outcome. The helpers read the saved CaptiveProcessState
 * from storage to learn the pid and status. The restart tests stop one TestSpace and open another
 * on the same folder to check what happens to a process left running. The last test covers
 * ActionQueue on its own.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Pipefish.Async;
using Pipefish.Core;
using Xunit;

namespace Pipefish.Tests
{
    public class CaptiveProcessTests
    {
        public class Run : IMessage
        {
            public Run(string script) { this.Script = script; }
            public string Script { get; private set; }
        }

        public class Wait : IMessage
        {
            public Wait(int milliseconds) { this.Milliseconds = milliseconds; }
            public int Milliseconds { get; private set; }
        }

        public class Kill : IMessage { }

        public class Done : IMessage { }

        /// <summary>
        /// Log is a concurrent queue because the test thread reads it while the actor and its
        /// callbacks write to it, and its order is what the assertions check.
        /// </summary>
        class Runner : PersistentActor<string>, IReceive<Run>, IReceive<Wait>, IReceive<Kill>, IReceive<Done>
        {
            public readonly ConcurrentQueue<string> Log = new ConcurrentQueue<string>();
            private readonly CaptiveProcess<string> process;

            public Runner(Action<CaptiveProcessConfiguration<string>> configure = null)
            {
                this.process = new CaptiveProcess<string>(c =>
                {
                    // The exit action is registered before the caller's configure runs, so every
                    // Runner logs exits and a caller can only add further handlers.
                    c.OnExit((state, code) => this.Log.Enqueue("exit " + state + " " + code));
                    configure?.Invoke(c);
                });
                // Registering the process as an aspect ties it to this actor, and the detach and
                // restart behaviour tested below depends on that.
                this.RegisterAspect(this.process);
            }

            public void Receive(Run run)
            {
                try
                {
                    // The script goes inside double quotes for sh -c, so the scripts here use no
                    // double quotes of their own. "state" is handed back to every callback, which
                    // is why each log line contains it.
                    this.process.Start(
                        new CaptiveProcessStartInfo("/bin/sh") { Arguments = "-c \"" + run.Script + "\"" },
                        "state",
                        (state, line) => this.Log.Enqueue("out " + state + " " + line),
                        (state, line) => this.Log.Enqueue("err " + state + " " + line));
                }
                catch (InvalidOperationException)
                {
                    // Start throws InvalidOperationException while a process is already running,
                    // and logging "refused" puts that refusal in the log order.
                    this.Log.Enqueue("refused");
                }
            }

            public void Receive(Wait wait)
            {
                // Logs True if the process has exited within the time given and False if it is
                // still running after it.
                this.Log.Enqueue("waited " + this.process.TryWaitForExit(TimeSpan.FromMilliseconds(wait.Milliseconds)));
            }

            public void Receive(Kill kill)
            {
                this.process.Terminate();
                // IsRunning is read straight after Terminate and is expected to be False there.
                // The tests still poll IsAlive separately to see the OS process go.
                this.Log.Enqueue("running " + this.process.IsRunning);
            }

            public void Receive(Done done)
            {
                this.Complete();
            }
        }

        static CaptiveProcessState SavedState(TestSpace test, string name)
        {
            // Reads the actor's saved state straight from storage and picks out its single
            // CaptiveProcessState. It gives null when nothing is saved, which the detach test
            // expects once the actor has completed.
            return test.Storage.GetStorageFor(name).TryLoad()?.Values.OfType<CaptiveProcessState>().SingleOrDefault();
        }

        static int RunningPid(TestSpace test, string name)
        {
            // Polls because the state is saved asynchronously. Once the status is Running,
            // ProcessId is read with Value and no null check.
            TestSpace.WaitUntil(() => SavedState(test, name)?.Status == CaptiveProcessStatus.Running);
            return SavedState(test, name).ProcessId.Value;
        }

        static bool IsAlive(int pid)
        {
            // GetProcessById throws ArgumentException when no process has the id, which counts as
            // dead. A process that is still found is alive only if it has not exited.
            try
            {
                using var process = Process.GetProcessById(pid);
                return !process.HasExited;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }

        [Fact]
        public void OutputAndErrorLinesReachTheirCallbacksInOrderThenTheExitAction()
        {
            using var test = new TestSpace().Start();
            var runner = new Runner();
            var id = test.Attach("Runner", runner);

            // Output and error lines alternate and include non-ASCII text, and exit code 3 checks
            // that the code reaches the exit action.
            test.Tell(id, new Run("echo one; echo two >&2; echo héllo wörld; echo three >&2; exit 3"));
            TestSpace.WaitUntil(() => runner.Log.Contains("exit state 3"));
            // A second Run after the first has exited shows that the process can be started again
            // once it is idle.
            test.Tell(id, new Run("exit 0"));
            TestSpace.WaitUntil(() => runner.Log.Contains("exit state 0"));

            Assert.Equal(new[] { "out state one", "out state héllo wörld" }, runner.Log.Where(l => l.StartsWith("out")));
            Assert.Equal(new[] { "err state two", "err state three" }, runner.Log.Where(l => l.StartsWith("err")));
            // The two out and two err lines fill positions 0 to 3, so index 4 shows the exit
            // action ran only after all output had been delivered.
            Assert.Equal("exit state 3", runner.Log.ElementAt(4));
        }

        [Fact]
        public void StartWhileRunningIsRefusedWaitingTellsIfItExitedAndTerminateKills()
        {
            using var test = new TestSpace().Start();
            var runner = new Runner();
            var id = test.Attach("Runner", runner);

            test.Tell(id, new Run("sleep 30"));
            // Messages are handled one at a time, so this Run arrives while sleep 30 is running
            // and is refused, and the 200 ms Wait then logs False.
            test.Tell(id, new Run("exit 0"));
            test.Tell(id, new Wait(200));
            var pid = RunningPid(test, "Runner");
            // Terminating sleep 30 logs no exit line: the expected log goes from "running False"
            // to the next "waited True" with no exit entry.
            test.Tell(id, new Kill());
            test.Tell(id, new Run("exit 5"));
            test.Tell(id, new Wait(5000));

            // "exit state 5" comes after "waited True", so the exit action runs after the Wait
            // handler that saw the exit.
            TestSpace.WaitUntil(() => runner.Log.Contains("exit state 5"));
            // Terminate after the process has exited, before its completion is handled.
            test.Tell(id, new Run("sleep 1"));
            test.Tell(id, new Wait(5000));
            test.Tell(id, new Kill());
            // There are seven entries in all: sleep 1 ends inside the 5000 ms Wait, then Kill logs
            // running False, and no exit line appears for that process.
            TestSpace.WaitUntil(() => runner.Log.Count == 7);
            Assert.Equal(new[] { "refused", "waited False", "running False", "waited True", "exit state 5", "waited True", "running False" }, runner.Log);
            // The first sleep's pid is polled last, since the OS may take a moment to remove it
            // after Terminate.
            TestSpace.WaitUntil(() => !IsAlive(pid));
        }

        [Fact]
        public void DetachingWaitsFiveSecondsForTheProcessThenKillsItUnlessConfiguredOtherwise()
        {
            using var test = new TestSpace().Start();
            // Configured registers an empty detach handler, and the test expects its process to be
            // left alive when the actor goes.
            Runner finishing = new Runner(), hanging = new Runner(), configured = new Runner(c => c.OnDetachingWhileRunning(() => { }));
            var finishingId = test.Attach("Finishing", finishing);
            var hangingId = test.Attach("Hanging", hanging);
            var configuredId = test.Attach("Configured", configured);

            test.Tell(finishingId, new Run("sleep 2; echo bye"));
            test.Tell(hangingId, new Run("sleep 30"));
            test.Tell(configuredId, new Run("sleep 30"));
            // Done is sent only once the saved state shows Running, so each actor completes with
            // its process actually started.
            RunningPid(test, "Finishing");
            test.Tell(finishingId, new Done());
            var hangingPid = RunningPid(test, "Hanging");
            var configuredPid = RunningPid(test, "Configured");
            test.Tell(hangingId, new Done());
            test.Tell(configuredId, new Done());

            // Finishing's sleep 2 ends within the five-second wait, so its output and exit are
            // logged. Hanging's sleep 30 outlasts the wait and is killed. Configured's saved state
            // disappears while its process lives on.
            TestSpace.WaitUntil(() => finishing.Log.Count == 2 && !IsAlive(hangingPid) && SavedState(test, "Configured") == null);
            Assert.Equal(new[] { "out state bye", "exit state 0" }, finishing.Log);
            // A process killed on detach logs neither output nor an exit line.
            Assert.Empty(hanging.Log);
            Assert.True(IsAlive(configuredPid));
            // The test kills the surviving process itself so that it does not outlive the test
            // run.
            Process.GetProcessById(configuredPid).Kill();
        }

        [Fact]
        public void AfterARestartARunningProcessIsRecoveredOrKilled()
        {
            var before = new TestSpace().Start();
            before.Tell(before.Attach("Killed", new Runner()), new Run("sleep 30"));
            before.Tell(before.Attach("Recovered", new Runner()), new Run("sleep 30"));
            var killedPid = RunningPid(before, "Killed");
            var recoveredPid = RunningPid(before, "Recovered");
            before.Stop();

            // The new space reads the same folder, so each Runner attached under its old name
            // reloads a saved state that says its process is running.
            using var after = new TestSpace(folder: before.Folder);
            var recovered = false;
            after.Attach("Killed", new Runner());
            // Only Recovered has a recovery handler. The test expects Killed's process to die and
            // Recovered's to stay alive, with both statuses saved as Idle.
            after.Attach("Recovered", new Runner(c => c.OnRecovery(() => recovered = true)));
            // Both Runners are attached before Start, so recovery runs with the configured
            // handlers in place.
            after.Start();

            TestSpace.WaitUntil(() => SavedState(after, "Killed").Status == CaptiveProcessStatus.Idle
                && SavedState(after, "Recovered").Status == CaptiveProcessStatus.Idle);
            Assert.True(recovered);
            TestSpace.WaitUntil(() => !IsAlive(killedPid));
            Assert.True(IsAlive(recoveredPid));
            Process.GetProcessById(recoveredPid).Kill();
        }

        [Fact]
        public void AfterARestartAProcessThatHasExitedIsSeenToHaveExitedAndTerminateLeavesItIdle()
        {
            var before = new TestSpace().Start();
            // exec makes sh replace itself with sleep, so the saved pid is the sleep process and
            // killing that pid ends the script.
            before.Tell(before.Attach("Waited", new Runner()), new Run("exec sleep 30"));
            before.Tell(before.Attach("Killed", new Runner()), new Run("exec sleep 30"));
            var pids = new[] { RunningPid(before, "Waited"), RunningPid(before, "Killed") };
            before.Stop();

            // These are stored before the processes exit, so they come before the exits that the
            // stopped host still stores.
            using var after = new TestSpace(folder: before.Folder);
            // WellKnownActorId gives the id for a name before anything is attached, so these
            // messages can be addressed ahead of Start.
            after.Tell(after.Space.WellKnownActorId("Waited"), new Wait(1000));
            after.Tell(after.Space.WellKnownActorId("Killed"), new Kill());
            // The processes are killed from outside the host, so when the new space starts, the
            // saved Running status no longer matches a live process.
            foreach (var pid in pids)
                Process.GetProcessById(pid).Kill();
            TestSpace.WaitUntil(() => !pids.Any(IsAlive));
            Runner waited = new Runner(), killed = new Runner();
            after.Attach("Waited", waited);
            after.Attach("Killed", killed);
            after.Start();

            TestSpace.WaitUntil(() => waited.Log.Any() && killed.Log.Any());
            // Waited's first Wait finds the process already gone and logs True, and Killed's first
            // Terminate logs running False.
            Assert.Equal("waited True", waited.Log.First());
            Assert.Equal("running False", killed.Log.First());
        }

        [Fact]
        public async Task AnActionThatThrowsDoesNotStopTheActionsQueuedAfterIt()
        {
            var ran = new ConcurrentQueue<string>();
            var queue = new ActionQueue();
            // The first action throws. The queue starts only after both actions are queued, so the
            // throw happens with the second action already waiting.
            queue.Enqueue(() => throw new ArgumentException("boom"));
            queue.Enqueue(() => ran.Enqueue("after"));
            queue.Start();

            // Dispose runs on its own task and is raced against a 15-second delay, so a hang fails
            // the assertion instead of blocking the test.
            var disposing = Task.Run(queue.Dispose);
            Assert.Same(disposing, await Task.WhenAny(disposing, Task.Delay(TimeSpan.FromSeconds(15))));
            // Only the second action's entry appears, which shows it ran after the first action
            // threw.
            Assert.Equal(new[] { "after" }, ran);
        }
    }
}
