/*
 * Holds the optional callbacks a CaptiveProcess constructor fills in through its configure
 * delegate. Each setter rejects null. A callback that is never set keeps the default behaviour: no
 * exit action, termination on recovery, and wait-then-kill on detach.
 */
using System;

namespace Pipefish.Async
{
    public class CaptiveProcessConfiguration<TInProcState>
    {
        public void OnExit(Action<TInProcState, int> exitAction)
        {
            if (exitAction == null)
                throw new ArgumentNullException(nameof(exitAction));

            this.ExitAction = exitAction;
        }

        public void OnRecovery(Action recoveryAction)
        {
            if (recoveryAction == null)
                throw new ArgumentNullException(nameof(recoveryAction));

            this.RecoveryAction = recoveryAction;
        }

        public void OnDetachingWhileRunning(Action detachingAction)
        {
            if (detachingAction == null)
                throw new ArgumentNullException(nameof(detachingAction));

            DetachingAction = detachingAction;
        }

        /// <summary>
        /// The exit action receives the run's in-process state and the exit code. It is called
        /// after the aspect has returned to idle.
        /// </summary>
        internal Action<TInProcState, int> ExitAction { get; set; }
        internal Action RecoveryAction { get; set; }
        internal Action DetachingAction { get; set; }
    }
}
