using System;

namespace Pipefish.Errors
{
    /// <summary>
    /// Raised for failures that the framework reports.
    /// </summary>
    public class PipefishException : Exception
    {
        public PipefishException(string message)
            : base(message)
        {
        }
    }
}
