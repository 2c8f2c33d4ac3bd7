using System;
using Pipefish.Messages;

namespace Pipefish.Errors
{
    /// <summary>
    /// Converts between exceptions and errors carried in messages.
    /// </summary>
    public static class ErrorExtensions
    {
        public static Exception ToException(this Error error)
        {
            return new PipefishException(error.Message);
        }

        /// <summary>
        /// Describes the exception, which may be null, prefixed by <paramref name="message"/> when one is given.
        /// </summary>
        public static Error ToError(this Exception exception, string message)
        {
            if (exception == null)
                return new Error(message);

            var text = message == null ? exception.Message : message + ": " + exception.Message;
            return new Error(text, exception.ToString());
        }
    }
}
