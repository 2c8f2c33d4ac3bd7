namespace Pipefish.Supervision;

using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Core;
using Diagnostics;
using Hosting;
using Messages;
using Messages.Delivery;
using Messages.Supervision;
using Messages.Timing;
using Newtonsoft.Json;
using System.Linq;
using Errors;

/// <summary>
/// An aspect that lets an actor run under a supervisor. It notifies the supervisor when the actor starts and sends
/// it the final result, tracks the supervisees taking part in the current operation, handles cancellation and
/// fails the actor when the process timeout (30 days by default) elapses. A transient actor is completed after
/// each message it receives.
/// </summary>
public class Supervised : PersistentAspect<SupervisionState>, ISupervised
{
    /// <summary>
    /// The reminder name is the only link between a SetTimeoutCommand and the TimeoutElapsedEvent
    /// that comes back, so OnReceiving matches on it; renaming one side silently drops the timeout.
    /// </summary>
    private const string CancellationTimeoutReminder = "Supervised.Cancellation";
    private const string ProcessTimeoutReminder = "Supervised.ProcessTimeout";

    /// <summary>
    /// The time to live for a reply to the supervisor. Once this time expires, the supervisor should already
    /// be dead and no longer interested in the reply.
    /// </summary>
    private readonly TimeSpan ReplyTtl = TimeSpan.FromDays(30);

    /// <summary>
    /// The time to live of a cancellation notification to a supervisee.
    /// </summary>
    private readonly TimeSpan CancelTtl = TimeSpan.FromDays(30);

    /// <summary>
    /// Used only when the configuration sets no ProcessTimeout; the timeout runs from the first
    /// message, so 30 days means the actor fails 30 days after it started unless it terminates
    /// first.
    /// </summary>
    private readonly TimeSpan DefaultProcessTimeout = TimeSpan.FromDays(30);
    private readonly SupervisionConfiguration configuration = new();

    /// <summary>
    /// Initializes the <see cref="Supervised"/> aspect instance. The configuration of the instance may be changed
    /// by using the <see cref="Configuration"/> property.
    /// </summary>
    public Supervised()
    {
    }

    /// <summary>
    /// Initializes the <see cref="Supervised"/> aspect instance.
    /// </summary>
    /// <param name="configure">A configuration function used to configure associated behavior</param>
    public Supervised(Action<SupervisionConfiguration> configure)
    {
        // A null configure leaves the default configuration in place rather than throwing.
        if(configure is not null)
        {
            configure(this.configuration);
        }
    }

    /// <summary>
    /// Gets the configuration object, which holds the handlers and settings used by this aspect.
    /// </summary>
    /// <value>The configuration object.</value>
    public SupervisionConfiguration Configuration => this.configuration;

    /// <summary>
    /// Exactly one of the three states holds at a time: running (no operation, no completion
    /// pending), performing an operation, or terminating; terminating wins even if CurrentOperation
    /// is still set.
    /// </summary>
    private bool IsRunning => !IsPerformingOperation && !IsTerminating;

    /// <summary>
    /// CurrentOperation stays set while a saved completion waits for supervisees, so this must
    /// exclude terminating to keep the states disjoint.
    /// </summary>
    private bool IsPerformingOperation => this.AspectData.CurrentOperation is not null && !IsTerminating;

    /// <summary>
    /// A stored completion message is the sole marker of termination; once set it is never cleared
    /// here, so every later terminate call returns early or throws.
    /// </summary>
    private bool IsTerminating => this.AspectData.CompletionMessage is not null;

    /// <summary>
    /// Used as the part of the recipe for handling incoming messages. Do not call it directly. This method
    /// will pass any not-handled messages to the inner aspects.
    /// </summary>
    /// <param name="message">The message to process</param>
    /// <returns>An intervention completion code</returns>
    public override Intervention OnReceiving(Message message)
    {
        // Can't put these as fields because field initializers can't refer to "this"
        Func<Message, Intervention> IfNormal = (m) => base.OnReceiving(m);
        // While terminating, anything not claimed by the supervision handling below is dropped and
        // reported as handled, so inner aspects never see it.
        Func<Message, Intervention> IfTerminating = (m) =>
        {
            Log.Debug($"Dropping {message.MessageType} (id: {message.Id:N})  because {this.Actor} is terminating");
            return Intervention.Handled;
        };

        // The first message ever received fixes the supervisor and initiating message id; its
        // sender becomes the supervisor even if it is not one, and the message still flows on to
        // inner aspects.
        if(AspectData is null)
        {
            // We haven't started yet, so initialize the state
            AspectData = new SupervisionState
            {
                Supervisor = message.From,
                InitiatingMessageId = message.Id,
                Supervisees = new Dictionary<Guid, Supervisee>()
            };

            // Start runs before the message is passed on so the StartedEvent and process timeout
            // are sent before the actor reacts to its first message.
            Start();

            return Intervention.NotHandled;
        }

        // Chosen once here, so a handler below that starts termination does not change where this
        // message goes.
        Func<Message, Intervention> DefaultBehavior = IsTerminating ? IfTerminating : IfNormal;

        // Cancellation is handled even while terminating; CancellationRequested itself ignores a
        // second request.
        if(message.Body is CancelCommand cancel)
        {
            CancellationRequested(cancel);
            return Intervention.Handled;
        }

        if(message.Body is CompletionEvent completion)
        {
            var initiatorId = message.TryGetInReplyTo();

            // Only completions replying to a tracked initiating message count; any other
            // CompletionEvent is an ordinary message for the actor.
            if(initiatorId.HasValue && AspectData.Supervisees.ContainsKey(initiatorId.Value))
            {
                SuperviseeCompleted(initiatorId.Value, completion);
                return Intervention.Handled;
            }

            return DefaultBehavior(message);
        }

        if(message.Body is StartedEvent started)
        {
            // A StartedEvent for an untracked initiating message makes GetSupervisee throw.
            SuperviseeStarted(started.InitiatingMessageId, message.From);
            return Intervention.Handled;
        }

        if(message.Body is TimeoutElapsedEvent timeout)
        {
            // Only the two reminders owned by this aspect are consumed; other timeouts pass to the
            // actor.
            if(CancellationTimeoutReminder.Equals(timeout.Reminder))
            {
                CancellationTimedOut();
                return Intervention.Handled;
            }

            if(ProcessTimeoutReminder.Equals(timeout.Reminder))
            {
                ProcessTimedOut();
                return Intervention.Handled;
            }

            return DefaultBehavior(message);
        }

        if(message.Body is DeliveryFailureEvent deliveryFailure)
        {
            var failedMessageId = message.TryGetInReplyTo();

            // Delivery failed for a message sent by the supervisee
            if(failedMessageId.HasValue && AspectData.Supervisees.ContainsKey(failedMessageId.Value))
            {
                SuperviseeCompleted(
                    failedMessageId.Value,
                    new CompletionEvent(CompletionStatus.Failed, deliveryFailure.Error));

                return Intervention.Handled;
            }

            if(deliveryFailure.FailedMessage.Body is CancelCommand)
            {
                // SingleOrDefault throws if two supervisees share the same actor id.
                var supervisee = AspectData.Supervisees.Values
                    .SingleOrDefault(s => s.ActorId == deliveryFailure.FailedMessage.To);

                if(supervisee is not null)
                {
                    // Delivery failed for a CancelCommand message. This means that the supervisee is no longer
                    // available, so complete the supervisee as Failed
                    if(supervisee.CompletionStatus == CompletionStatus.Unknown)
                    {
                        SuperviseeCompleted(
                            supervisee.InitiatingMessageId,
                            new CompletionEvent(CompletionStatus.Failed, deliveryFailure.Error));
                    }

                    return Intervention.Handled;
                }
            }

            return DefaultBehavior(message);
        }

        var initiatingMessageId = message.TryGetInReplyTo();

        // Marks the supervisee completed before the actor handles the reply, but defers the
        // operation check to OnReceived so the handler runs before any operation completion
        // callback.
        if(initiatingMessageId.HasValue && AspectData.Supervisees.ContainsKey(initiatingMessageId.Value))
        {
            // A supervisee has replied directly instead of sending a completion event
            PreSuperviseeImplicitlyCompleted(initiatingMessageId.Value);
            return DefaultBehavior(message);
        }


        return DefaultBehavior(message);
    }

    /// <summary>
    /// Used as the part of the recipe for handling incoming messages. Do not call it directly.
    /// </summary>
    /// <param name="message">The message that was processed</param>
    /// <param name="exceptionIfThrown">The exception that was thrown while handling the message</param>
    public override void OnReceived(Message message, Exception exceptionIfThrown)
    {
        var initiatingMessageId = message.TryGetInReplyTo();

        // Second half of the implicit completion started in OnReceiving for a direct reply; a
        // CompletionEvent was fully handled there. Only a supervisee still Completed triggers the
        // check, since a failure may have changed its status.
        if(message.Body is not CompletionEvent && initiatingMessageId.HasValue && AspectData.Supervisees.ContainsKey(initiatingMessageId.Value))
        {
            // A supervisee has replied directly instead of sending a completion event
            PostSuperviseeImplicitlyCompleted(initiatingMessageId.Value);
        }

        // Also runs after a message was dropped or failed, so a transient actor always replies
        // once per message unless already terminating.
        if(ActorIsTransient && !IsTerminating)
        {
            // The actor is transient, so complete the actor after each message
            this.CompleteImmediately(new CompletionEvent(CompletionStatus.Completed, null));
        }
    }

    /// <summary>
    /// Used as the part of the recipe for handling errors thrown from the inner aspect pipeline. Do not call it directly.
    /// </summary>
    /// <param name="message">The message being processed when the exception was thrown</param>
    /// <param name="ex">The exception that was thrown</param>
    /// <returns>Indicates the given message was (partially) handled.</returns>
    public override Intervention OnError(Message message, Exception ex)
    {
        Log.DebugFormat(
            "Error in supervised actor {0}, IsTerminating: {1}, FailOnError: {2}",
            this.Actor,
            this.IsTerminating,
            this.configuration.FailOnError);

        // With FailOnError off, or once terminating, errors are left to the base aspect and never
        // fail the actor again.
        if(IsTerminating || !this.configuration.FailOnError)
        {
            // Let the base aspect handle it
            return base.OnError(message, ex);
        }

        // Fail the supervised actor
        Fail(ex);

        // Don't send a response to the supervisor (because the Fail call did that); let callbacks provide other reactions
        return message.From == AspectData.Supervisor
            ? Intervention.Handled
            : Intervention.NotHandled;
    }


    /// <summary>
    /// Used when the aspect is detaching from the actor; clears the process timeout.
    /// </summary>
    public override void OnDetaching()
    {
        // Clears the clock reminder so no ProcessTimeout event arrives after the actor is gone.
        this.ClearProcessTimeout();
    }

    /// <summary>
    /// Used as the part of the recipe for handling outgoing messages. Do not call it directly.
    /// </summary>
    /// <param name="message">The message that was sent.</param>
    public override void OnSending(Message message)
    {
        // Reference comparison: only the exact completion instance saved by StartTermination may
        // reply to the initiating message; any other reply to it is only logged, and still sent.
        if(message.Body != AspectData.CompletionMessage)
        {
            Guid? inReplyTo = message.TryGetInReplyTo();
            if(inReplyTo.HasValue && inReplyTo.Value == this.AspectData.InitiatingMessageId)
            {
                Log.Error(null, "Actor " + this.Actor.Id + " is sending (completion) reply to its supervisor without using methods on Supervised: " + message);
            }
        }

        base.OnSending(message);
    }

    private void ProcessTimedOut()
    {
        Log.DebugFormat("Process timed out in supervised actor {0}", this.Actor);

        // The configured action runs before the failure reply, so it can still act while the actor
        // is alive.
        this.configuration.GetProcessTimeoutAction()();

        this.CompleteImmediately(new CompletionEvent(CompletionStatus.Failed, new Messages.Error("The process timed out", null)));
    }

    private void PreSuperviseeImplicitlyCompleted(Guid initiatingMessageId)
    {
        Log.DebugFormat("Pre supervisee implicitly completed in supervised actor {0}", this.Actor);

        // The operation check is skipped so it happens after the reply is handled, in
        // PostSuperviseeImplicitlyCompleted.
        this.SuperviseeCompleted(initiatingMessageId, new CompletionEvent(CompletionStatus.Completed, null), true);
    }

    private void PostSuperviseeImplicitlyCompleted(Guid initiatingMessageId)
    {
        Log.DebugFormat("Post supervisee implicitly completed in supervised actor {0}", this.Actor);

        Supervisee supervisee;
        if(AspectData.Supervisees.TryGetValue(initiatingMessageId, out supervisee) && supervisee.CompletionStatus == CompletionStatus.Completed)
        {
            CheckOperationCompletion();
        }
    }

    private void SuperviseeCompleted(Guid initiatingMessageId, CompletionEvent completion, bool skipOperationCheck = false)
    {
        // Completions arrive only during an operation or termination; a completion while running
        // is a protocol error.
        if(IsRunning)
        {
            throw new InvalidOperationException("An operation needs to be in progress before supervisees can be completed");
        }

        Log.DebugFormat("Supervisee completed in supervised actor {0}, completion status: {1}, error: {2}", this.Actor, completion.Status, completion.Error);

        var supervisee = GetSupervisee(initiatingMessageId);
        // Status is recorded even while terminating, so CheckOperationCompletion can tell when the
        // last pending supervisee has finished.
        supervisee.CompletionStatus = completion.Status;
        supervisee.Error = completion.Error;

        if(!IsTerminating)
        {
            if(completion.Status == CompletionStatus.Failed)
            {
                Log.DebugFormat("Calling item failure handler in supervised actor {0}", this.Actor);

                var handler = configuration.GetOperationItemFailureHandler(AspectData.CurrentOperation);
                // The handler decides per item: Handled turns the failure into FailureIgnored so
                // the operation can still finish; anything else fails the whole actor.
                if(handler(initiatingMessageId, completion.Error) == Intervention.Handled)
                {
                    // Failure is to be ignored
                    Log.DebugFormat("Ignoring failure in supervised actor {0}", this.Actor);
                    supervisee.CompletionStatus = CompletionStatus.FailureIgnored;
                }
                else
                {
                    // Fail starts termination; the operation check below then completes the actor
                    // once no supervisee is still Unknown.
                    Fail("One or more items in the current operation failed.");
                }
            }
            else if(completion.Status == CompletionStatus.Completed)
            {
                Log.DebugFormat("Calling item completion handler in supervised actor {0}", this.Actor);
                this.configuration.GetOperationItemCompletionHandler(this.AspectData.CurrentOperation)(initiatingMessageId);
            }
        }
        else
        {
            Log.DebugFormat("The supervised actor {0} is terminating, skipping handlers", this.Actor);
        }

        if(!skipOperationCheck)
        {
            CheckOperationCompletion();
        }
    }

    private void CancellationTimedOut()
    {
        Log.DebugFormat("Cancellation timed out in supervised actor {0}", this.Actor);

        // Cleared first so CompleteImmediately does not also run the final cancelled handler as
        // though cancellation finished normally.
        AspectData.CancellationTimeout = null;

        this.configuration.GetCancellationTimeoutAction()();

        CompleteImmediately(new CompletionEvent(CompletionStatus.CancellationTimedOut, null));
    }

    private void SuperviseeStarted(Guid initiatingMessageId, ActorId superviseeId)
    {
        Log.DebugFormat("Supervisee started in supervised actor {0}", this.Actor);

        var supervisee = GetSupervisee(initiatingMessageId);
        supervisee.ActorId = superviseeId;

        // A set CancellationTimeout means cancellation is under way, so a supervisee that starts
        // late still gets the same deadline.
        if(AspectData.CancellationTimeout.HasValue)
        {
            // The actor was cancelling and the result of this operation would have been cancelled. However, this
            // supervisee didn't have an actor id yet, so it didn't get cancelled. Cancel it

            Log.DebugFormat("Supervised actor {0} is cancelling, so notifying newly-started supervisee", this.Actor);
            Send(superviseeId, new CancelCommand(AspectData.CancellationTimeout.Value), CancelTtl);
        }
    }

    private void CancellationRequested(CancelCommand command)
    {
        Log.DebugFormat("Cancellation of supervised actor {0} requested", this.Actor);

        // A set CancellationTimeout makes repeat requests no-ops; the first deadline stays in
        // force.
        if(this.AspectData.CancellationTimeout.HasValue)
        {
            // Cancellation has already started
            Log.DebugFormat("Cancellation of supervised actor {0} has already started", this.Actor);
            return;
        }

        // The cancelling action runs before termination starts, so it runs even when the actor
        // completes right away.
        this.configuration.GetCancellingAction()();

        // Remember the cancellation timeout
        AspectData.CancellationTimeout = command.TimeoutAtUtc;

        // If no operation is in progress, the actor completes right away as cancelled. Otherwise go ahead and
        // cancel whatever is still pending
        if(!this.IsTerminating && this.StartTermination(new CompletionEvent(CompletionStatus.Cancelled, null)))
        {
            return;
        }

        // Start the cancellation timeout
        Send(Space.WellKnownActorId("Clock"), new SetTimeoutCommand(AspectData.CancellationTimeout.Value, CancellationTimeoutReminder));

        // Notify supervisees
        foreach(var supervisee in AspectData.Supervisees)
        {
            // A supervisee with an actor id is asked to cancel; one without is revoked only if the
            // space still holds its initiating message, otherwise its StartedEvent will bring the
            // cancel later.
            if(supervisee.Value.ActorId.HasValue)
            {
                // Supervisee is attached to an actor
                Send(supervisee.Value.ActorId, new CancelCommand(AspectData.CancellationTimeout.Value), CancelTtl);
            }
            else if(Space.TryRevoke(supervisee.Value.InitiatingMessageId, out _))
            {
                // Supervisee isn't attached to an actor yet, so it's still pending. Cancel it.
                this.SuperviseeCompleted(supervisee.Key, new CompletionEvent(CompletionStatus.Cancelled, null));
            }
        }
    }

    private bool StartTermination(IMessage completionMessage)
    {
        if(completionMessage is null)
        {
            throw new ArgumentNullException(nameof(completionMessage));
        }

        if(IsTerminating)
        {
            throw new InvalidOperationException("Already terminating");
        }

        Log.DebugFormat("Starting termination of supervised actor {0}", this.Actor);

        // During an operation the result is only stored; CheckOperationCompletion sends it once
        // every supervisee has finished.
        if(this.IsPerformingOperation)
        {
            Log.DebugFormat("Operation is in progress in {0}, saving completion message", this.Actor);
            AspectData.CompletionMessage = completionMessage;
            return false;
        }
        else
        {
            // No operation is in progress, so complete right away
            AspectData.CompletionMessage = completionMessage;
            CompleteImmediately(completionMessage);
            return true;
        }
    }

    /// <summary>
    /// Runs the cancelled action when cancellation was pending, replies to the supervisor as a
    /// reply to the initiating message, then detaches non-transient actors.
    /// </summary>
    private void CompleteImmediately(IMessage result)
    {
        Log.DebugFormat("Completing supervised actor {0} immediately", this.Actor);

        if(AspectData.CancellationTimeout.HasValue)
        {
            Log.DebugFormat("Supervised actor {0} was cancelling, calling final cancelled handler", this.Actor);
            this.Configuration.GetCancelledAction()();
        }

        if(this.HasSupervisor)
        {
            // A fixed expiry, e.g. completing at 12:00 UTC gives an expiry 30 days later at 12:00
            // UTC.
            var expiresAt = DateTime.UtcNow + ReplyTtl;

            // Send result to supervisor
            var reply = new Message(this.Actor.Id, AspectData.Supervisor, result, null);
            reply.SetExpiresAt(expiresAt);
            reply.Headers.Add("In-Reply-To", AspectData.InitiatingMessageId.ToString());
            Space.Send(reply);
        }

        // Transient actors are not detached, since they only exist per message.
        if(!(this.Actor is TransientActor))
        {
            Space.Detach(this.Actor);
        }
    }

    private Supervisee GetSupervisee(Guid initiatingMessageId)
    {
        Supervisee supervisee;
        if(!AspectData.Supervisees.TryGetValue(initiatingMessageId, out supervisee))
        {
            var message = string.Format("The message ID {0} doesn't correspond to an item in the current operation ({1}). The operation may have already ended, or BeginOperation() may not have been called when initiating a collaboration.",
                initiatingMessageId, AspectData.CurrentOperation ?? "<none>");

            throw new PipefishException(message);
        }

        return supervisee;
    }

    private void CheckOperationCompletion()
    {
        if(IsRunning)
        {
            throw new InvalidOperationException("No operation is in progress to check");
        }

        // An empty supervisee set counts as complete; FailureIgnored, Failed and Cancelled all
        // count as finished.
        if(AspectData.Supervisees.Any(s => s.Value.CompletionStatus == CompletionStatus.Unknown))
        {
            return;
        }

        Log.DebugFormat("Operation {0} is complete in supervised actor {1}", AspectData.CurrentOperation, this.Actor);

        if(IsTerminating)
        {
            // The supervised object wants to terminate.
            CompleteImmediately(AspectData.CompletionMessage);
        }
        else
        {
            // The supervised object doesn't want to terminate. Notify it that the operation is complete
            Log.DebugFormat("Supervised actor {0} is not terminating, so calling operation completion handler", this.Actor);

            // State is reset before the handler runs, so the handler may call BeginOperation
            // again.
            var operation = AspectData.CurrentOperation;
            AspectData.CurrentOperation = null;
            AspectData.Supervisees = new Dictionary<Guid, Supervisee>();
            this.configuration.GetOperationCompletionHandler(operation)();
        }
    }

    private void Start()
    {
        Log.DebugFormat("Starting supervised actor {0}", this.Actor);

        // A transient actor sends no StartedEvent and has no process timeout, since it completes
        // after each message.
        if(!this.ActorIsTransient)
        {
            if(this.HasSupervisor)
            {
                // Notify supervisor
                Send(AspectData.Supervisor, new StartedEvent(AspectData.InitiatingMessageId), this.ReplyTtl, false);
            }

            // Start process wide timeout
            SetProcessTimeout();
        }
    }

    /// <summary>
    /// Asks the clock to raise the process timeout, using the configured timeout or the default one.
    /// </summary>
    private void SetProcessTimeout()
    {
        var timeout = this.configuration.ProcessTimeout ?? this.DefaultProcessTimeout;
        Send(Space.WellKnownActorId("Clock"), new SetTimeoutCommand(DateTime.UtcNow + timeout, ProcessTimeoutReminder));
    }

    private void ClearProcessTimeout()
    {
        Send(Space.WellKnownActorId("Clock"), new ClearTimeoutsCommand(ProcessTimeoutReminder));
    }

    private bool ActorIsTransient => this.Actor is TransientActor;

    /// <summary>
    /// A supervisor named Anonymous means nobody awaits the results, so started and completion
    /// replies are not sent.
    /// </summary>
    private bool HasSupervisor => !string.Equals(AspectData.Supervisor.Name, "Anonymous");

    /// <summary>
    /// Sends a notification to the supervisor about some event.
    /// </summary>
    /// <param name="message">The message to be sent to the supervisor actor.</param>
    public void Notify(IMessage message, TimeSpan? ttl = null, bool isTracked = false)
    {
        Log.DebugFormat("Supervised actor {0} notifying supervisor", this.Actor);

        Send(AspectData.Supervisor, message, ttl, isTracked);
    }

    public Task NotifyAsync(IMessage message, TimeSpan? ttl = null, bool isTracked = false)
    {
        Log.DebugFormat("Supervised actor {0} notifying supervisor and awaiting a reply", this.Actor);

        return this.RequestAsync<NotifiedEvent>(AspectData.Supervisor, message, ttl, isTracked);
    }

    /// <summary>
    /// Fails the actor uncleanly, along with all supervisees.
    /// </summary>
    public void Fail(string errorMessage, Exception exception = null)
    {
        Log.DebugFormat("Supervised actor {0} failing", this.Actor);

        // Only the first Succeed or Fail decides the result; later calls are ignored.
        if(IsTerminating)
        {
            return;
        }

        configuration.GetFailedAction()(errorMessage, exception);

        // A null exception and null message are both passed through to ToError unchanged.
        StartTermination(new CompletionEvent(CompletionStatus.Failed, exception.ToError(errorMessage)));
    }

    /// <summary>
    /// Fails the actor uncleanly, along with all supervisees.
    /// </summary>
    /// <param name="exception">The exception that caused the failure</param>
    public void Fail(Exception exception)
    {
        this.Fail(null, exception);
    }

    /// <summary>
    /// Succeeds the actor cleanly, successfully issuing the given (success) message to the supervisor. This normally
    /// also implies completion of the actor.
    /// </summary>
    /// <param name="result">The result to send to the supervisor</param>
    public void Succeed(IMessage result)
    {
        Log.DebugFormat("Supervised actor {0} succeeding", this.Actor);

        if(IsTerminating)
        {
            return;
        }

        this.StartTermination(result);
    }

    /// <summary>
    /// Succeeds the actor cleanly. This normally implies completion of the actor.
    /// </summary>
    public void Succeed()
    {
        this.Succeed(new CompletionEvent(CompletionStatus.Completed, null));
    }

    /// <summary>
    /// Indicates that the actor should conduct a process, which depends on collaboration from other actors. It
    /// introduces the notion of items (the actors) in the process (the operation).
    /// </summary>
    /// <param name="operation">The description of the operation.</param>
    /// <param name="initiatingMessageIds">The ids of the initiating messages, which were sent</param>
    public void BeginOperation(object operation, params Guid[] initiatingMessageIds)
    {
        this.BeginOperation(operation, (IList<Guid>)initiatingMessageIds);
    }


    /// <summary>
    /// Indicates that the actor should conduct a process, which depends on collaboration from other actors. It
    /// introduces the notion of items (the actors) in the process (the operation).
    /// </summary>
    /// <param name="operation">The description of the operation.</param>
    /// <param name="initiatingMessageIds">The ids of the initiating messages, which were sent</param>
    public void BeginOperation(object operation, IList<Guid> initiatingMessageIds)
    {
        if(operation is null)
        {
            throw new ArgumentNullException(nameof(operation));
        }

        if(initiatingMessageIds is null)
        {
            throw new ArgumentNullException(nameof(initiatingMessageIds));
        }

        if(IsTerminating)
        {
            throw new InvalidOperationException("The actor is terminating, no operation can be begun");
        }

        if(ActorIsTransient)
        {
            throw new InvalidOperationException("A transient actor won't be around to accept replies when an operation completes");
        }

        Log.DebugFormat("Supervised actor {0} beginning operation", this.Actor);

        // A stale operation whose supervisees have all finished is closed here before the new one
        // starts; only a really pending one throws.
        if(IsPerformingOperation)
        {
            // Sanity check to make sure this is an error
            CheckOperationCompletion();

            if(IsPerformingOperation)
            {
                throw new InvalidOperationException("Operation " + AspectData.CurrentOperation + " is in progress");
            }
        }

        AspectData.CurrentOperation = operation;
        AspectData.Supervisees = initiatingMessageIds.ToDictionary(id => id, id => new Supervisee(id));

        // An empty operation completes at once, calling its completion handler before this method
        // returns.
        if(initiatingMessageIds.Count == 0)
        {
            Log.Debug("The operation " + operation + " is empty and will complete immediately");
            CheckOperationCompletion();
        }
    }


    /// <summary>
    /// Adds more items, identified by their initiating message ids, to the current operation (which needs to have
    /// begun)
    /// </summary>
    /// <param name="initiatingMessageIds">The ids of the messages representing more items in the operation</param>
    public void ExtendCurrentOperation(params Guid[] initiatingMessageIds)
    {
        this.ExtendCurrentOperation((IList<Guid>)initiatingMessageIds);
    }


    /// <summary>
    /// Adds more items, identified by their initiating message ids, to the current operation (which needs to have
    /// begun)
    /// </summary>
    /// <param name="initiatingMessageIds">The ids of the messages representing more items in the operation</param>
    public void ExtendCurrentOperation(IList<Guid> initiatingMessageIds)
    {
        if(IsTerminating)
        {
            throw new InvalidOperationException("The actor is terminating");
        }

        if(!IsPerformingOperation)
        {
            throw new InvalidOperationException("There is no operation in progress to extend");
        }

        Log.DebugFormat("Supervised actor {0} extending operation", this.Actor);

        foreach(var messageId in initiatingMessageIds)
        {
            // Dictionary.Add throws on an id already in the operation.
            AspectData.Supervisees.Add(messageId, new Supervisee(messageId));
        }
    }

    /// <summary>
    /// Updates the process timeout that will be in effect when a supervised operation is started. Note that this
    /// method may change the time at which a running operation times out.
    /// </summary>
    /// <param name="timeout">The timeout</param>
    public void UpdateProcessTimeout(TimeSpan timeout)
    {
        // The new timeout runs from now, not from when the actor started: e.g. a 2 day timeout set
        // on day 10 fires on day 12.
        this.ClearProcessTimeout();
        this.configuration.ProcessTimeout = timeout;
        this.SetProcessTimeout();
    }
}
