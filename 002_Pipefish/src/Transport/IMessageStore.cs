/*
 * Stores messages, revokes one by id, confirms acceptance, and adds subscriptions; Unsubscribe
 * takes a space name.
 */
using Pipefish.Core;
using System;

namespace Pipefish.Transport
{
    public interface IMessageStore
    {
        void Store(Message message);
        bool TryRevoke(Guid messageId, out Message revokedMessage);

        void ConfirmAccepted(Message message);

        void Subscribe(IMessageStoreSubscription subscription);
        bool Unsubscribe(string space);
    }
}
