using Newtonsoft.Json;

namespace Pipefish.Messages
{
    /// <summary>
    /// Describes a failure in a form that can travel in a message.
    /// </summary>
    public class Error
    {
        public Error(string message)
            : this(message, null)
        {
        }

        [JsonConstructor]
        public Error(string message, string detail)
        {
            this.Message = message;
            this.Detail = detail;
        }

        public string Message { get; private set; }

        /// <summary>
        /// Gets further detail, such as the exception that caused the failure, or null.
        /// </summary>
        public string Detail { get; private set; }

        public override string ToString()
        {
            return this.Message;
        }
    }
}
