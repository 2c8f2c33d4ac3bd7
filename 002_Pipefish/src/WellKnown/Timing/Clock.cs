/*
 * Runs a persistent actor that remembers, per sender, times at which to send back a reminder.
 * SetTimeoutCommand adds an entry for the sender, and ClearTimeoutsCommand removes the sender's
 * entries that have a matching reminder; the base class saves after each handled message. A
 * one-shot timer armed on attach calls Check five seconds later. Check sends a TimeoutElapsedEvent
 * for each overdue entry, removes it, saves and re-arms the timer. The lock sync guards the list
 * between the message handlers, the timer callback and Save.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Pipefish.Core;
using Pipefish.Diagnostics;
using Pipefish.Messages;
using Pipefish.Messages.Timing;
using Pipefish.Transport;

namespace Pipefish.WellKnown.Timing
{
    [Description("Timeout Service"), WellKnownActor("Clock")]
    public sealed class Clock : PersistentActor<Clock.PendingTimeoutList>,
        IReceive<SetTimeoutCommand>, 
        IReceive<ClearTimeoutsCommand>,
        IDisposable
    {
        static readonly TimeSpan ElapsedSendTtl = TimeSpan.FromDays(30);

        public class PendingTimeout
        {
            public string ActorId { get; set; }
            public DateTime UtcTime { get; set; }
            public object Reminder { get; set; }
        }

        public class PendingTimeoutList
        {
            public List<PendingTimeout> PendingTimeouts { get; set; }
        }

        readonly Timer timer;
        volatile bool isDisposed = false;
        readonly object sync = new object();

        public Clock()
        {
            // A timer built from only a callback does not fire until Change is called in
            // ResetTimer.
            this.timer = new Timer(s => this.Check());
            // Starts empty; a saved list loaded when storage is attached replaces it.
            this.Data = new PendingTimeoutList
            {
                PendingTimeouts = new List<PendingTimeout>()
            };
        }

        public override void OnAttaching(IActivitySpace space, ActorId id)
        {
            base.OnAttaching(space, id);
            this.ResetTimer();
        }

        protected override void Save()
        {
            // Monitor locks are reentrant, so Check can call Save while already holding this lock.
            lock(this.sync)
                base.Save();
        }

        public void Receive(SetTimeoutCommand timeout)
        {
            lock (this.sync)
            {
                this.Data.PendingTimeouts.Add(new PendingTimeout
                {
                    ActorId = timeout.GetMessage().From.Value,
                    UtcTime = timeout.TimeoutAtUtc,
                    Reminder = timeout.Reminder
                });
            }
        }

        public void Receive(ClearTimeoutsCommand clear)
        {
            // only clear timeouts for the sender
            lock (this.sync)
            {
                var from = clear.GetMessage().From.Value;

                // Equals handles null reminders. For sender A and reminder x, entries (A, x) are
                // removed while (A, y) and (B, x) stay.
                this.Data.PendingTimeouts = this.Data.PendingTimeouts.Where(t => (t.ActorId != from) || !Equals(t.Reminder, clear.Reminder)).ToList();
            }
        }

        void ResetTimer()
        {
            lock (this.sync)
                this.timer.Change((int)TimeSpan.FromSeconds(5).TotalMilliseconds, Timeout.Infinite);
        }

        void Check()
        {
            lock (this.sync)
            {
                try
                {
                    if (this.isDisposed) return;

                    var now = DateTime.UtcNow;
                    // Due means strictly earlier than now; the matches are copied to an array so
                    // removing from the list does not disturb the loop.
                    var pending =
                        this.Data.PendingTimeouts.Where(t => t.UtcTime < now)
                            .ToArray();

                    foreach (var current in pending)
                    {
                        this.Data.PendingTimeouts.Remove(current);
                        this.Send(
                            new ActorId(current.ActorId),
                            new TimeoutElapsedEvent(current.UtcTime, current.Reminder), 
                            ElapsedSendTtl, 
                            DeliveryMode.Persistent);
                    }
                    this.Save();
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Error checking pending timeouts");
                }
                finally
                {
                    this.ResetTimer();
                }
            }
        }

        protected override async Task OnHandleFailedAsync(Message deliveryFailure, Message failedMessage, Messages.Error error)
        {
        }

        public void Dispose()
        {
            this.isDisposed = true;

            using var manualResetEvent = new ManualResetEvent(false);
            // Waits only when Dispose returns true, and then until running callbacks finish.
            if (this.timer.Dispose(manualResetEvent))
                manualResetEvent.WaitOne();
        }
    }
}
