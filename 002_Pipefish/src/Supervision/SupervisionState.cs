/*
 * Plain record of one supervision: who supervises, the starting message, current operation,
 * supervisees by id, completion message and cancellation deadline.
 */
using System;
using System.Collections.Generic;
using Pipefish.Core;
using Pipefish.Messages;

namespace Pipefish.Supervision
{
	public class SupervisionState
	{
		public ActorId Supervisor { get; set; }

		public Guid InitiatingMessageId { get; set; }

		public object CurrentOperation { get; set; }

		public IDictionary<Guid, Supervisee> Supervisees { get; set; }

		public IMessage CompletionMessage { get; set; }

		public DateTime? CancellationTimeout { get; set; }
	}
}
