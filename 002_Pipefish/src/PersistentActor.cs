/*
 * Keeps an actor's state in a string-keyed dictionary and writes the whole dictionary to an
 * attached IActorState after each handled message. Storage must be supplied through
 * IPersistentActor.AttachStorage before the actor attaches to a space, because OnAttaching throws
 * otherwise. Attaching storage also loads any earlier saved dictionary into the same instance.
 * Subclasses keep their own data under the single entry that Data reads and writes, and can hook
 * BeforeSaving and AfterSaving around each write. Detaching calls Remove on the storage and drops
 * it, after which Save does nothing.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using JetBrains.Annotations;
using Pipefish.Core;
using Pipefish.Persistence;
using Pipefish.Standard;

namespace Pipefish
{
    /// <summary>
    /// Represents an actor whose state is automatically serialized into
    /// storage when it receives a message.
    /// </summary>
    /// <typeparam name="TData">Application-specific data type to be serialized to the storage facility</typeparam>
    /// <remarks>Actors of this type should have a constructor with no arguments</remarks>
    public abstract class PersistentActor<TData> : Actor, IPersistentActor where TData : class
    {
        /// <summary>
        /// Readonly, so the same instance is saved, reloaded in place by Load and exposed through
        /// State.
        /// </summary>
        readonly ActorStateDictionary state = new ActorStateDictionary();
        IActorState storage;

        protected PersistentActor()
        {
        }

        protected TData Data
        {
            // Returns null when no entry exists yet; a value of another type under this key makes
            // the cast throw.
            get
            {
                object value;
                return this.state.TryGetValue("Actor.Data", out value) ? (TData)value : null;
            }
            set
            {
                this.state["Actor.Data"] = value;
            }
        }

        public ActorStateDictionary State
        {
            get { return this.state; }
        }

        public event Action BeforeSaving;

        public event Action AfterSaving;

        public override void OnAttaching(IActivitySpace space, ActorId id)
        {
            // Checked before the base call, so an actor without storage never gets attached.
            this.EnsureStorageIsAttached();
            base.OnAttaching(space, id);
        }

        /// <inheritdoc />
        public override async Task OnReceivingAsync(Message message)
        {
            // Save runs only after the handler completes; if the handler throws, the await
            // rethrows and nothing is saved.
            await base.OnReceivingAsync(message);
            this.Save();
        }

        protected virtual void Save()
        {
            if (this.storage != null)
            {
                this.OnBeforeSaving();
                this.storage.Save(this.state);
                this.OnAfterSaving();
            }
        }

        public override void OnDetaching()
        {
            base.OnDetaching();

            this.storage.Remove();
            this.storage = null;
        }

        void IPersistentActor.AttachStorage([NotNull] IActorState stateStorage)
        {
            if (stateStorage == null)
                throw new ArgumentNullException("stateStorage");

            this.storage = stateStorage;
            
            var previousState = this.storage.TryLoad();
            if (previousState != null)
                this.Load(previousState);
        }

        [NotNull]
        IActorState IPersistentActor.GetStorage()
        {
            if (this.storage == null)
                throw new InvalidOperationException("Storage is not attached");
            return this.storage;
        }

        protected virtual void Load([NotNull] ActorStateDictionary previousState)
        {
            // Replaces the current entries rather than merging, so keys absent from the loaded
            // state do not survive.
            this.state.Clear();

            foreach (var pair in previousState)
                this.state[pair.Key] = pair.Value;
        }

        void EnsureStorageIsAttached()
        {
            if (this.storage == null || this.State == null)
            {
                throw new InvalidOperationException(
                    "Persistent actor requires storage to be attached "
                    + "before joining the activity space");
            }
        }

        void OnBeforeSaving()
        {
            var handler = this.BeforeSaving;
            if (handler != null)
                handler();
        }

        void OnAfterSaving()
        {
            var handler = this.AfterSaving;
            if (handler != null)
                handler();
        }
    }
}
