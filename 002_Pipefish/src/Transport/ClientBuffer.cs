using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Pipefish.Core;
using Pipefish.Diagnostics;
using Pipefish.Messages;
using Pipefish.Messages.Delivery;
using Pipefish.Util;

namespace Pipefish.Transport
{
	/// <summary>
	/// Buffers messages prior to their being sent to a remote Pipefish.
	/// Whilst they are kept in memory, they are backed by the message store.
	/// </summary>
	public class ClientBuffer : IMessageStoreSubscription
	{
		/// <summary>
		/// CanAccept is false once the buffer holds this many messages. It is a soft limit,
		/// because Accept itself never checks it.
		/// </summary>
		private const int MaximumQueueSize = 100;
		private readonly IMessageStore messageStore;
		/// <summary>
		/// Updated with Interlocked from CheckExpiry outside the lock, and reset to zero under the
		/// lock in ReleaseLastBatch.
		/// </summary>
		private int expiredSinceLastSuccessfulConnection;
		private readonly BlockingCollection<BufferedMessage> inputBuffer = new BlockingCollection<BufferedMessage>();
		private readonly object sync = new object();
		/// <summary>
		/// This is the batch handed out by Dequeue and not yet released. While it is non-empty,
		/// Dequeue returns the same messages again, so an unconfirmed batch is redelivered.
		/// </summary>
		private readonly List<Message> lastBatch = new List<Message>();

		public ClientBuffer(string name, IMessageStore messageStore)
		{
			if (name == null) { throw new ArgumentNullException("name"); }
			if (messageStore == null) { throw new ArgumentNullException("messageStore"); }
			this.messageStore = messageStore;
			Name = name;
		}

		public string Name { get; private set; }

		public int BufferedMessageCount { get { return inputBuffer.Count; } }

		public int CountExpiredSinceLastSuccessfulConnection
		{
			get { return expiredSinceLastSuccessfulConnection; }
		}

		public bool CanAccept { get { return BufferedMessageCount < MaximumQueueSize; } }

		public void Accept(Message message)
		{
			if (message == null)
			{
				throw new ArgumentNullException("message");
			}
			inputBuffer.Add(new BufferedMessage(message));
		}

		public bool TryRevoke(Guid messageId, out Message revokedMessage)
		{
			// SingleOrDefault throws if two buffered entries share the same id. A message already
			// taken by Dequeue is no longer in inputBuffer and cannot be revoked here.
			var item = inputBuffer.SingleOrDefault(m => m.Message.Id == messageId);
			if (item != null)
			{
				Log.DebugFormat("Client buffer found message {0}, attempting revocation...", messageId);
				// TryMarkDispatched arbitrates between revocation, dispatch and expiry; only one
				// of them can claim a given message.
				if (item.TryMarkDispatched())
				{
					Log.DebugFormat("Revocation of {0} successful.", messageId);
					revokedMessage = item.Message;
					return true;
				}
				Log.DebugFormat("Message {0} was dispatched before revocation completed.", messageId);
			}
			revokedMessage = null;
			return false;
		}

		/// <summary>
		/// Attempts to dequeue a number of messages.
		/// This will not dequeue messages which have expired.
		/// After obtaining a batch with <see cref="Dequeue"/>, the caller
		/// must signal delivery success or failure with <see cref="ReleaseLastBatch"/>.
		/// </summary>
		/// <param name="maximum">The maximum number of messages to return.</param>
		/// <param name="maximumWait">The maximum time to wait for messages if there are none available.</param>
		/// <returns>A list of messages, or an empty list if there are none available.</returns>
		public IList<Message> Dequeue(int maximum, TimeSpan? maximumWait)
		{
			if (maximum < 1)
			{
				throw new ArgumentOutOfRangeException("maximum");
			}

			var now = DateTime.UtcNow;
			lock (sync)
			{
				CheckLastBatchExpiry(now);
				if (lastBatch.Any())
				{
					// A copy is returned so the caller cannot alter lastBatch through the list.
					return lastBatch.ToList();
				}

				var batch = new List<Message>();
				BufferedMessage bufferedMessage;
				// Only the first take waits, up to maximumWait. The rest of the batch is filled
				// only from what is already queued. With no wait given, an empty buffer returns an
				// empty list at once.
				if (maximumWait.HasValue && inputBuffer.TryTake(out bufferedMessage, maximumWait.Value))
				{
					// The expiry check comes first, so an expired message is claimed, dropped and
					// reported by it rather than dispatched.
					if (!DropIfExpired(bufferedMessage, now) && bufferedMessage.TryMarkDispatched())
					{
						batch.Add(bufferedMessage.Message);
					}
				}
				while (batch.Count < maximum && inputBuffer.TryTake(out bufferedMessage))
				{
					if (!DropIfExpired(bufferedMessage, now) && bufferedMessage.TryMarkDispatched())
					{
						batch.Add(bufferedMessage.Message);
					}
				}
				// An empty batch leaves lastBatch empty, so no ReleaseLastBatch call is needed
				// after one.
				lastBatch.AddRange(batch);
				return batch;
			}
		}

		/// <summary>
		/// Drops and deletes a message in the buffer if it has expired.
		/// </summary>
		private bool DropIfExpired(Message message, DateTime now)
		{
			// Wraps the message in a fresh BufferedMessage whose dispatch mark is unclaimed, so
			// messages in the last batch can still be expired.
			return DropIfExpired(new BufferedMessage(message), now);
		}

		/// <summary>
		/// Drops and deletes a message in the buffer if it has expired.
		/// </summary>
		private bool DropIfExpired(BufferedMessage bufferedMessage, DateTime now)
		{
			var message = bufferedMessage.Message;
			var expiry = message.TryGetExpiresAt();
			// TryMarkDispatched stops a message from being expired twice, or expired after it was
			// revoked or dispatched.
			if (expiry.HasValue && expiry <= now && bufferedMessage.TryMarkDispatched())
			{
				Log.WarnFormat("Client buffer dropping expired message {0}", Json.Serialize(message));
				// Removes the message from the store, so it will not be resent after a restart.
				messageStore.ConfirmAccepted(message);
				Interlocked.Increment(ref expiredSinceLastSuccessfulConnection);
				var tracked = message.TryGetIsTracked();
				// Only tracked messages get a DeliveryFailureEvent reply, and that reply goes back
				// through the store.
				if (tracked.HasValue && tracked.Value)
				{
					var ev = new DeliveryFailureEvent(message, new Error("The message expired before it was picked up by the remote machine."));
					var reply = message.Reply(ev);
					messageStore.Store(reply);
				}
				return true;
			}
			return false;
		}

		/// <summary>
		/// Releases the last batch of messages. Call after <see cref="Dequeue"/>.
		/// </summary>
		/// <param name="toRelease">This must be identical to the batch returned by the last call to <see cref="Dequeue"/>.</param>
		public void ReleaseLastBatch(IList<Message> toRelease)
		{
			if (toRelease == null)
			{
				throw new ArgumentNullException("toRelease");
			}
			lock (sync)
			{
				// The counter is reset on every release, even when the ids do not match.
				expiredSinceLastSuccessfulConnection = 0;
				// A mismatch is only logged and the batch is cleared anyway, because expiry can
				// shrink lastBatch between Dequeue and release.
				if (toRelease.Count != lastBatch.Count)
				{
					Log.Warn("Confirmed messages do not match last batch (waiting messages may have expired).");
				}
				else
				{
					for (var i = 0; i < lastBatch.Count; i++)
					{
						if (toRelease[i].Id != lastBatch[i].Id)
						{
							Log.WarnFormat("Confirmed messages do not match last batch at {0} (waiting messages may have expired).", i);
						}
					}
				}
				lastBatch.Clear();
			}
		}

		/// <summary>
		/// Tries to drop any expired messages in the buffer or last batch.
		/// </summary>
		public void CheckExpiry()
		{
			var now = DateTime.UtcNow;
			// Enumerating a BlockingCollection takes a snapshot, so adds and takes can continue
			// while this runs.
			foreach (var message in inputBuffer)
			{
				DropIfExpired(message, now);
			}

			lock (sync)
			{
				CheckLastBatchExpiry(now);
			}
		}

		private void CheckLastBatchExpiry(DateTime now)
		{
			// ToArray materialises the list first, because removing items while enumerating
			// lastBatch would throw.
			foreach (var m in lastBatch.Where(m => DropIfExpired(m, now)).ToArray())
			{
				lastBatch.Remove(m);
			}
		}
	}
}
