using System;

namespace Pipefish.Async
{
    /// <summary>
    /// A process that requires its own resources, such as thread or machine.
    /// </summary>
    public interface ICaptiveProcess<TInProcState>
    {
        /// <summary>
        /// Starts the process with a state object that is passed back to each output and
        /// error-output callback along with the written text.
        /// </summary>
        void Start(CaptiveProcessStartInfo startInfo, TInProcState initialState, Action<TInProcState, string> outputWritten, Action<TInProcState, string> errorOutputWritten);
        void Terminate();

        /// <summary>
        /// A null wait is allowed by the signature; the result reports whether exit was observed.
        /// </summary>
        bool TryWaitForExit(TimeSpan? wait = null);

        bool IsRunning { get; }
        bool IsRecovering { get; }
    }
}
