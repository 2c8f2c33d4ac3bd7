/*
 * Runs an external OS process for an actor and keeps its identity and status in persisted aspect
 * data. After a restart, Attach finds that data marked running and sends itself a recovery event.
 * Start launches the process and pushes each output and error line through an ActionQueue, so the
 * line handlers run one at a time. A dedicated thread waits for exit and then sends a completion
 * event on the unwrapped space. Completion and recovery events act only when their captive process
 * id and operation id match the persisted ones. Terminate, TryWaitForExit, OnDetaching and both
 * event handlers end in ResetToIdle, which clears both the in-memory and the persisted state.
 */
using System;
using System.Diagnostics;
using System.Threading;
using Pipefish.Async.Handlers;
using Pipefish.Core;
using Pipefish.Diagnostics;
using Pipefish.Hosting;
using Pipefish.Util;

namespace Pipefish.Async
{
    public class CaptiveProcess<TInProcState> : PersistentAspect<CaptiveProcessState>, 
                                                ICaptiveProcess<TInProcState>, 
                                                IAspectReceiving<CaptiveProcessCompletionEvent>,
                                                IAspectReceiving<CaptiveProcessRecoveryEvent>
    {
        /// <summary>
        /// This is how long the default detach behaviour waits for the process to exit before
        /// killing it.
        /// </summary>
        private static readonly TimeSpan DetachWaitTimeout = TimeSpan.FromSeconds(5);

        /// <summary>
        /// The exit thread writes this field and the completion handler reads it. The two run on
        /// different threads.
        /// </summary>
        private volatile int exitCode;
        private Thread exitHandler;
        private TInProcState inProcState;
        private Process process;
        private readonly CaptiveProcessConfiguration<TInProcState> configuration = new CaptiveProcessConfiguration<TInProcState>();

        public CaptiveProcess(Action<CaptiveProcessConfiguration<TInProcState>> configure)
        {
            if (configure == null)
                throw new ArgumentNullException(nameof(configure));

            configure(configuration);
        }

        public override void Attach(IActor actor, IActivitySpace space)
        {
            base.Attach(actor, space);

            // Persisted data that says running, with no process held by this instance, means the
            // process was started before a restart. A recovery event is sent to this actor, and
            // the Recieving overload for that event handles it later.
            if (AspectData != null && this.IsRunning)
            {
                Log.DebugFormat("Recovering from restart holding process {0}/{1}", AspectData.CaptiveProcessId, AspectData.ProcessId);

                var message = new Message(Space.WellKnownActorId("Anonymous"), Actor.Id, new CaptiveProcessRecoveryEvent(AspectData.CaptiveProcessId.Value, AspectData.CurrentOperation.Value));
                Space.Send(message);
            }

            // On the first attach there is no persisted data, so a fresh state is created with the
            // default status.
            if (AspectData == null)
                AspectData = new CaptiveProcessState();
        }
        
        public override void OnDetaching()
        {
            // Detach only acts when this instance started the process itself. A recovering aspect
            // has no process or exit thread to wait on.
            if (IsRunning && !IsRecovering)
            {
                // A configured detaching action replaces the default behaviour entirely. The
                // default waits up to DetachWaitTimeout, then either runs the exit action or kills
                // the process.
                var eventHandler = configuration.DetachingAction ?? (() =>
                {
                    if (TryWaitForExit(DetachWaitTimeout))
                    {
                        Log.DebugFormat("Captive process {0}/{1} completed during detach", AspectData.CaptiveProcessId, AspectData.ProcessId);

                        if (configuration.ExitAction != null) 
                            configuration.ExitAction(inProcState, exitCode);

                        ResetToIdle();
                    }
                    else
                    {
                        Terminate();
                        ResetToIdle();
                    }
                });

                eventHandler();
            }

            base.OnDetaching();
        }
        
        public bool IsRunning => AspectData.Status == CaptiveProcessStatus.Running;
        /// <summary>
        /// This is true when the persisted status says running but this instance never started the
        /// process, as after a restart.
        /// </summary>
        public bool IsRecovering => IsRunning && this.process == null;

        public void Start(CaptiveProcessStartInfo startInfo, TInProcState initialState, Action<TInProcState, string> outputWritten, Action<TInProcState, string> errorOutputWritten)
        {
            if (startInfo == null)
                throw new ArgumentNullException(nameof(startInfo));

            if (IsRunning)
                throw new InvalidOperationException("The captive process is already running. To manage multiple threads, use multiple aspects.");
            
            // A held process while the status is not running means the in-memory and persisted
            // state disagree.
            if (process != null)
                throw new InvalidOperationException("Aspect state and the captive process are out of sync.");
            
            // The captive process id is generated only once and is then kept across runs. Only the
            // operation id changes with each Start.
            if (AspectData.CaptiveProcessId == null)
                AspectData.CaptiveProcessId = Guid.NewGuid();

            Log.DebugFormat("Starting captive process {0} ({1})", AspectData.CaptiveProcessId, startInfo.Filename);
            
            this.inProcState = initialState;

            // Output and error lines both go through one queue, so the handlers never run
            // concurrently and see lines in arrival order. Each handler reads the inProcState
            // field at the moment it runs.
            var actionQueue = new ActionQueue();
            int processId;
            // The process is started here, but its streams are read only when the returned
            // function runs on the exit thread.
            var waitForExit = BeginExecute(startInfo,
                                           o => 
                                           {
                                               actionQueue.Enqueue(
                                                   () => SafeWrite(inProcState, o, outputWritten)
                                               );
                                           },
                                           e => 
                                           {
                                               actionQueue.Enqueue(
                                                   () => SafeWrite(inProcState, e, errorOutputWritten)
                                               );
                                           },
                                           out processId,
                                           out process);
            actionQueue.Start();

            var globalSpace = this.Space.UnwrapDecorators();
            // Each run gets a new operation id. A completion event from an earlier run then no
            // longer matches CurrentOperation and is ignored.
            var operation = Guid.NewGuid();
            exitHandler = new Thread(() =>
            {
                try
                {
                    exitCode = waitForExit();
                    // Dispose blocks until the queue drains, so every output handler has run
                    // before the completion event is sent.
                    actionQueue.Dispose();

                    var message = new Message(Space.WellKnownActorId("Anonymous"), Actor.Id, new CaptiveProcessCompletionEvent(AspectData.CaptiveProcessId.Value, operation));
                    // Publish on the global activity space, to maintain continuity if the current space fails over
                    globalSpace.Send(message);
                }
                catch
                {
                }
            });

            // The run is recorded before the exit thread starts, so the completion event it sends
            // finds Running and a matching CurrentOperation.
            AspectData.CurrentOperation = operation;
            AspectData.ProcessId = processId;
            AspectData.Status = CaptiveProcessStatus.Running;
            exitHandler.Start();

            Log.DebugFormat("Captive process {0} mapped to OS process {1}", AspectData.CaptiveProcessId, AspectData.ProcessId);
        }

        /// <summary>
        /// Handler exceptions are swallowed.
        /// </summary>
        private static void SafeWrite(TInProcState inProcState, string line, Action<TInProcState, string> handler)
        {
            // With a null handler, lines from that stream are dropped.
            if (handler != null)
            {
                try
                {
                    handler(inProcState, line);
                }
                catch 
                {
                }
            }
        }

        private void ResetToIdle()
        {
            exitHandler = null;
            inProcState = default(TInProcState);
            process = null;
            exitCode = 3184;

            // Clearing the operation and status changes the persisted state, so a later restart
            // will not attempt recovery.
            AspectData.CurrentOperation = null;
            AspectData.Status = CaptiveProcessStatus.Idle;
        }

        private static Func<int> BeginExecute(CaptiveProcessStartInfo startInfo, Action<string> output, Action<string> error, out int processId, out Process startedProcess)
        {
            try
            {
                // Both streams are redirected with OEM encoding, no shell is used and no window is
                // shown. With this setup the data events fire once for each line.
                var process = new Process
                              {
                                  StartInfo =
                                  {
                                      FileName = startInfo.Filename,
                                      Arguments = startInfo.Arguments,
                                      WorkingDirectory = startInfo.WorkingDirectory,
                                      UseShellExecute = false,
                                      CreateNoWindow = true,
                                      RedirectStandardOutput = true,
                                      RedirectStandardError = true,
                                      StandardOutputEncoding = OemEncodingHelper.Oem,
                                      StandardErrorEncoding = OemEncodingHelper.Oem
                                  }
                              };

                var outputWaitHandle = new AutoResetEvent(false);
                var errorWaitHandle = new AutoResetEvent(false);
                process.OutputDataReceived += (sender, e) =>
                                              {
                                                  // A null Data value marks the end of the stream. The
                                                  // wait handle lets the exit function know every line
                                                  // has been delivered.
                                                  if (e.Data == null)
                                                      outputWaitHandle.Set();
                                                  else
                                                      output(e.Data);
                                              };
                process.ErrorDataReceived += (sender, e) =>
                                              {
                                                  if (e.Data == null)
                                                      errorWaitHandle.Set();
                                                  else
                                                      error(e.Data);
                                              };

                process.Start();
                processId = process.Id;
                startedProcess = process;

                // The returned function starts the asynchronous reads, then waits for exit and for
                // both end-of-stream signals. Only after that are the wait handles and the process
                // disposed, leaving the exit code to return.
                return () =>
                       {
                           process.BeginOutputReadLine();
                           process.BeginErrorReadLine();
                           process.WaitForExit();

                           // Dispose of the event wait handles once we are sure they're not being used
                           outputWaitHandle.WaitOne();
                           errorWaitHandle.WaitOne();
                           outputWaitHandle.Dispose();
                           errorWaitHandle.Dispose();

                           var exitCode = process.ExitCode;
                           process.Dispose();
                           return exitCode;
                       };
            }
            catch (Exception ex)
            {
                // Start failures are rethrown with the filename added, and the original exception
                // is kept as the inner one.
                throw new Exception(String.Format("Error when attempting to execute {0}: {1}", startInfo.Filename, ex.Message), ex);
            }
        }

        /// <summary>
        /// An event for a different captive process is left NotHandled. An event for this process
        /// while it is idle, or for an older operation, is reported Handled but does nothing. For
        /// example, a run killed by Terminate is already Idle when its late completion event
        /// arrives.
        /// </summary>
        public Intervention Recieving(CaptiveProcessCompletionEvent message)
        {
            // Ignore messages that don't match our current operation
            if (message.CaptiveProcessId != AspectData.CaptiveProcessId)
                return Intervention.NotHandled;

            if (IsRunning)
            {
                if (message.Operation == AspectData.CurrentOperation)
                {
                    Log.DebugFormat("Captive process {0}/{1} completed", AspectData.CaptiveProcessId, AspectData.ProcessId);
                    // The state and exit code are copied first because ResetToIdle clears them.
                    // The exit action then runs with the aspect already idle.
                    var processData = this.inProcState;
                    var exitCode = this.exitCode;
                    ResetToIdle();

                    if (configuration.ExitAction != null)
                        this.configuration.ExitAction(processData, exitCode);
                }
            }

            return Intervention.Handled;
        }
        
        /// <summary>
        /// A recovery event that matches the current run either calls the configured recovery
        /// action or, if none is set, kills the process. In both cases the aspect then returns to
        /// idle.
        /// </summary>
        public Intervention Recieving(CaptiveProcessRecoveryEvent message)
        {
            // Ignore messages that don't match our current operation
            if (message.CaptiveProcessId != AspectData.CaptiveProcessId)
                return Intervention.NotHandled;

            if (IsRunning)
            {
                if (message.Operation == AspectData.CurrentOperation)
                {
                    if (configuration.RecoveryAction != null)
                    {
                        Log.DebugFormat("Calling user-provided recovery action for process {0}/{1}", AspectData.CaptiveProcessId, AspectData.ProcessId);
                        configuration.RecoveryAction();
                    }
                    else
                    {
                        Log.DebugFormat("No recovery action specified for process {0}/{1}, terminating", AspectData.CaptiveProcessId, AspectData.ProcessId);
                        this.Terminate();
                    }

                    ResetToIdle();
                }
            }

            return Intervention.Handled;
        }

        /// <summary>
        /// The process is killed, found either through the held process or through the persisted OS
        /// id. The exit thread is then aborted so that no completion event is sent for this run.
        /// </summary>
        public void Terminate()
        {
            if (IsRunning)
            {
                var process = FindProcess();
                try
                {
                    if (process != null)
                        process.Kill();
                }
                catch (InvalidOperationException)
                {   // The exit thread has already disposed of the exited process
                }

                if (exitHandler != null)
                {
                    try
                    {
                        exitHandler.Abort();
                        exitHandler.Join(TimeSpan.FromMilliseconds(10));
                    }
                    catch (ThreadStateException)
                    {   // Join dies because the thread is stopping
                    }
                    catch (Exception ex)
                    {
                        Log.WarnFormat("Caught exception trying to terminate {0}/{1}: {2}", AspectData.CaptiveProcessId, AspectData.ProcessId, ex);
                    }
                }

                ResetToIdle();
            }
        }

        /// <summary>
        /// Returns null when no process with the persisted id is running any more.
        /// </summary>
        private Process FindProcess()
        {
            try
            {
                // When the process is no longer held, it is looked up by its persisted id.
                // GetProcessById throws ArgumentException when no such process is running.
                return process ?? Process.GetProcessById(AspectData.ProcessId.Value);
            }
            catch (ArgumentException)
            {
                return null;
            }
        }

        /// <summary>
        /// Returns true once the process has exited. When this instance owns the exit thread, it
        /// joins that thread. Otherwise, as after recovery, it waits on the OS process found by its
        /// id.
        /// </summary>
        public bool TryWaitForExit(TimeSpan? wait = null)
        {
            if (!IsRunning)
                return false;

            if (exitHandler != null)
            {
                try
                {
                    // A null wait means waiting with no time limit. A successful join does not
                    // reset the state here, which leaves that to the completion event or the
                    // caller.
                    return exitHandler.Join(wait ?? TimeoutEx.InfiniteTimeSpan);
                }
                catch (ThreadStateException)
                {   // Join dies because the thread is stopping
                    ResetToIdle();
                    return true;
                }
                catch (Exception ex)
                {
                    Log.WarnFormat("Caught exception trying to wait for {0}/{1}: {2}", AspectData.CaptiveProcessId, AspectData.ProcessId, ex);
                }

                return false;
            }

            var process = FindProcess();
            if (process != null)
            {
                if (!wait.HasValue)
                {
                    process.WaitForExit();
                    ResetToIdle();
                    return true;
                }

                // The wait is converted to whole milliseconds, so a 5 second wait becomes 5000.
                if (process.WaitForExit((int) wait.Value.TotalMilliseconds))
                {
                    ResetToIdle();
                    return true;
                }
            }
            else
            {
                // The process has already exited.
                ResetToIdle();
                return true;
            }

            return false;
        }
    }
}
