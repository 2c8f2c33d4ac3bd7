namespace Pipefish.Supervision;

using System;
using Core;
using Messages;
using Messages.Supervision;

/// <summary>
/// Represents an actor that collaborates in an operation of a supervised actor. It is identified
/// by the id of the message that initiated it. Usually no client code will need to refer
/// to instances of this class.
/// </summary>
public class Supervisee
{
    /// <summary>
    /// Constructs an instance of Supervisee.
    /// </summary>
    /// <param name="initiatingMessageId">The id of the initiating message</param>
    public Supervisee(Guid initiatingMessageId)
    {
        // CompletionStatus starts at its default value; the supervision code treats Unknown as
        // still pending.
        this.InitiatingMessageId = initiatingMessageId;
    }
    /// <summary>
    /// Gets a value indicating whether the supervisee has completed yet.
    /// </summary>
    /// <value>The status indicating whether the supervisee is complete.</value>
    public CompletionStatus CompletionStatus { get; set; }

    /// <summary>
    /// Gets the failure reason.
    /// </summary>
    /// <value>The failure reason.</value>
    public Error Error { get; set; }

    /// <summary>
    /// Gets the id of the actor representing this supervisee. It is not set until the supervisee
    /// has started to execute.
    /// </summary>
    /// <value>The actor identifier.</value>
    public ActorId ActorId { get; set; }

    /// <summary>
    /// Gets the id of the initiating message.
    /// </summary>
    /// <value>The initiating message id.</value>
    public Guid InitiatingMessageId { get; private set; }
}
