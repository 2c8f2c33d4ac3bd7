using System;
using System.Collections.ObjectModel;
using System.Linq;
using Pipefish.Core;

namespace Pipefish.Standard
{
    /// <summary>
    /// A collection of aspects that an actor can delegate notifications such as
    /// <c>OnReceiveMethodMissing</c> and <c>OnError</c> to.
    /// </summary>
    internal class AspectCollection : Collection<IAspect>, IAspect
    {
        /// <summary>
        /// Attaches all aspects to the given actor and space.
        /// </summary>
        public void Attach(IActor actor, IActivitySpace space)
        {
            // After the first Attach the collection is frozen, and any later insert, remove, set
            // or clear throws.
            foreach (var aspect in this)
                aspect.Attach(actor, space);
            frozen = true;
        }

        private bool frozen = false;

        /// <summary>
        /// Collects any interventions from all aspects that process the Receiving aspect type.
        /// </summary>
        /// <param name="message">The message that is in the process of being handled.</param>
        /// <returns><c>true</c> at least one intervention has been requested; otherwise <c>false</c>.</returns>
        public Intervention OnReceiving(Message message)
        {
            return AnyIntervention(i => i.OnReceiving(message));
        }

        /// <summary>
        /// Every aspect is invoked, with no short-circuit, because ToList runs before the check;
        /// the result is Handled if any one of them handled it.
        /// </summary>
        private Intervention AnyIntervention(Func<IAspect, Intervention> action)
        {
            var results = this.Select(action).ToList();
            if (results.Any(r => r == Intervention.Handled))
                return Intervention.Handled;
            return Intervention.NotHandled;
        }

        /// <summary>
        /// Informs all aspects of a completed message being received.
        /// </summary>
        /// <param name="message">The message that was processed.</param>
        /// <param name="exceptionIfThrown">The exception thrown, or <c>null</c> if none.</param>
        public void OnReceived(Message message, Exception exceptionIfThrown)
        {
            // Aspects are notified in registration order; an exception from one stops the rest
            // being notified.
            foreach (var aspect in this)
                aspect.OnReceived(message, exceptionIfThrown);
        }

        public void OnSending(Message message)
        {
            foreach (var aspect in this)
                aspect.OnSending(message);
        }

        public void OnSent(Message message)
        {
            foreach (var aspect in this)
                aspect.OnSent(message);
        }

        /// <summary>
        /// Collects any interventions from all aspects that process the ReceiveMethodMissing aspect type.
        /// </summary>
        /// <param name="message">The message that could therefore not be delivered.</param>
        /// <returns><c>true</c> at least one intervention has been requested; otherwise <c>false</c>.</returns>
        public Intervention OnReceiveMethodMissing(Message message)
        {
            return AnyIntervention(i => i.OnReceiveMethodMissing(message));
        }

        /// <summary>
        /// Collects any interventions from all aspects that process the Error aspect type.
        /// </summary>
        /// <param name="message">The message in correspondence with the exception.</param>
        /// <param name="ex">The error that was raised.</param>
        /// <returns><c>true</c> at least one intervention has been requested; otherwise <c>false</c>.</returns>
        public Intervention OnError(Message message, Exception ex)
        {
            return AnyIntervention(i => i.OnError(message, ex));
        }

        public void OnDetaching()
        {
            foreach (var aspect in this)
                aspect.OnDetaching();
        }

        protected override void InsertItem(int index, IAspect item)
        {
            this.EnsureNotFrozen();
            base.InsertItem(index, item);
        }

        protected override void RemoveItem(int index)
        {
            this.EnsureNotFrozen();
            base.RemoveItem(index);
        }

        protected override void SetItem(int index, IAspect item)
        {
            this.EnsureNotFrozen();
            base.SetItem(index, item);
        }

        protected override void ClearItems()
        {
            this.EnsureNotFrozen();
            base.ClearItems();
        }

        private void EnsureNotFrozen()
        {
            if (this.frozen)
                throw new InvalidOperationException("You cannot register or change aspects at this point. All aspects must be registered before the actor is attached to an activity space, and cannot be changed afterwards.");
        }
    }
}
