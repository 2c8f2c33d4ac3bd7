using System;
using System.Threading;

namespace Pipefish.Async
{
    /// <summary>
    /// A captive thread that blocks the entire thread that it occupies.
    /// </summary>
    public interface ICaptiveThread<TSharedState>
    {
        /// <summary>
        /// The action receives the shared state and a cancellation token, so cooperative
        /// cancellation depends on the action observing it.
        /// </summary>
        void Run(TSharedState initialState, Action<TSharedState, CancellationToken> action);

        /// <summary>
        /// Cancel and terminate each take an optional wait and report success as a boolean.
        /// </summary>
        bool TryCancel(TimeSpan? wait = null);
        bool TryTerminate(TimeSpan? wait = null);

        bool IsRunning { get; }
        bool IsRecovering { get; }
    }
}
