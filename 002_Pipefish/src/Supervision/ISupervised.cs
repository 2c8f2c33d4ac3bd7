/*
 * Lets supervised code begin an operation tied to the ids of its initiating messages and extend it
 * with more ids. It can send notifications, update the process timeout, and end the operation by
 * failing or succeeding.
 */
using System;
using System.Collections.Generic;

namespace Pipefish.Supervision
{
    public interface ISupervised
    {
        /// <summary>
        /// The params overload lets ids be passed as separate arguments.
        /// </summary>
        void BeginOperation(object operation, params Guid[] initiatingMessageIds);

        void BeginOperation(object operation, IList<Guid> initiatingMessageIds);

        /// <summary>
        /// Extend current operation by adopting the specified <paramref name="initiatingMessageIds" />.
        /// </summary>
        void ExtendCurrentOperation(params Guid[] initiatingMessageIds);

        void ExtendCurrentOperation(IList<Guid> initiatingMessageIds);

        /// <summary>
        /// ttl defaults to null and isTracked defaults to false.
        /// </summary>
        void Notify(IMessage message, TimeSpan? ttl = null, bool isTracked = false);

        System.Threading.Tasks.Task NotifyAsync(IMessage message, TimeSpan? ttl = null, bool isTracked = false);

        void Fail(Exception exception);

        void Fail(string errorMessage, Exception exception = null);

        void Succeed();

        void Succeed(IMessage result);

        void UpdateProcessTimeout(TimeSpan timeout);
    }
}
