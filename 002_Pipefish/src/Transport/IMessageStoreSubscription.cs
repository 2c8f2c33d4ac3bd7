/*
 * A named receiver that reports whether it can accept messages, accepts them, and revokes them by
 * id.
 */
using Pipefish.Core;
using System;

namespace Pipefish.Transport
{
    public interface IMessageStoreSubscription
    {
        string Name { get; }
        bool CanAccept { get; }

        void Accept(Message message);
        bool TryRevoke(Guid messageId, out Message revokedMessage);
    }
}
