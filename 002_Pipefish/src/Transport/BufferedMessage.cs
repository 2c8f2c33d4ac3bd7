/*
 * Wraps a message with a flag that lets exactly one caller claim its dispatch.
 */
using Pipefish.Core;

namespace Pipefish.Transport
{
    internal class BufferedMessage
    {
        readonly Message message;
        bool dispatched;
        readonly object sync = new object();

        public BufferedMessage(Message message)
        {
            this.message = message;
        }

        public Message Message
        {
            get
            {
                return this.message;
            }
        }

        /// <summary>
        /// Under the lock, the first call returns true and every later or concurrent call returns
        /// false.
        /// </summary>
        public bool TryMarkDispatched()
        {
            lock (this.sync)
            {
                if (this.dispatched)
                    return false;
                this.dispatched = true;
                return true;
            }
        }
    }
}
