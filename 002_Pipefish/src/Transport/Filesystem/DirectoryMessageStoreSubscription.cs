using System;
using System.IO;
using System.Linq;
using Pipefish.Core;
using Pipefish.Diagnostics;
using Pipefish.Messages;
using Pipefish.Messages.Delivery;
using Pipefish.Util;
using Pipefish.Util.Storage;

namespace Pipefish.Transport.Filesystem
{
	/// <summary>
	/// Feeds messages from a queue folder into a subscription. A file is named .pf while waiting,
	/// .pf.read once claimed, .unreadable when it cannot be parsed, and .revoked briefly during
	/// revocation. When the subscription is full, it switches to buffering and leaves new messages
	/// on disk.
	/// </summary>
	internal class DirectoryMessageStoreSubscription
	{
		private readonly IMessageStoreSubscription subscription;
		private readonly string queueFolderPath;
		private readonly IStorageStreamTransform sst;
		private readonly IMessageStore messageStore;
		private readonly object sync = new object();

		private bool isBuffering;

		public DirectoryMessageStoreSubscription(IMessageStoreSubscription subscription, string queueFolderPath, IStorageStreamTransform storageStreamTransform, IMessageStore messageStore)
		{
			if (subscription == null) { throw new ArgumentNullException("subscription"); }
			if (queueFolderPath == null) { throw new ArgumentNullException("queueFolderPath"); }
			if (storageStreamTransform == null) { throw new ArgumentNullException("storageStreamTransform"); }
			if (messageStore == null) { throw new ArgumentNullException("messageStore"); }
			this.subscription = subscription;
			this.queueFolderPath = queueFolderPath;
			sst = storageStreamTransform;
			this.messageStore = messageStore;
			Log.Debug("Constructing subscription for " + subscription.Name + " at " + queueFolderPath);
			// Restores files that were claimed before an interrupted run, so they are delivered
			// again. A message may therefore be delivered twice.
			var dotReadFiles = Directory.GetFiles(queueFolderPath, "*.pf.read");
			foreach (var dotRead in dotReadFiles)
			{
				Log.Debug("File '" + dotRead + "' already read, moving back to be processed again");
				// processing was interrupted previously
				File.Move(dotRead, Path.ChangeExtension(dotRead, null));
			}
			// Messages stored while the backlog is read, such as replies to it, find this
			// subscription not yet registered and wait on disc, so they are read in another pass.
			while (ReadQueueFiles()) { }
			// When the subscription is already full after the backlog is read, the subscription
			// starts in buffering mode.
			isBuffering = !subscription.CanAccept;
		}

		public bool OnInterval()
		{
			if (isBuffering)
			{
				Log.Debug(subscription.Name + " is buffering messages to disc");
			}
			// Once set, isBuffering is never cleared in this class, so after the first overflow
			// all delivery goes through the disk.
			lock (sync)
			{
				if (!isBuffering)
				{
					return false;
				}
			}
			// We must try reading buffered messages from disk...
			return ReadQueueFiles();
		}

		private bool ReadQueueFiles()
		{
			var any = false;
			// Files are read in ordinal filename order, so delivery order follows the naming of
			// the queue files.
			foreach (var messageFile in Directory.GetFiles(queueFolderPath, "*.pf").OrderBy(w => w))
			{
				if (!subscription.CanAccept)
				{
					break;
				}
				any = true;
				var dotReadFile = messageFile + ".read";
				// The file is renamed before it is read, so that a restart or a concurrent
				// revocation does not pick it up again.
				File.Move(messageFile, dotReadFile);
				Message message;
				if (TryReadMessageFile(dotReadFile, out message))
				{
					// TTL check of message before offering to the subscription in case it has expired while queuing for delivery.
					var expiresAt = message.TryGetExpiresAt();
					// The comparison is strict here, while ClientBuffer uses <=; a message that
					// expires exactly now is still delivered.
					if (expiresAt.HasValue && expiresAt.Value < DateTime.UtcNow)
					{
						Log.Debug("TTL has expired for message " + message.MessageType + " - discarding");
						try
						{
							// A successfully delivered message keeps its .read file; only an
							// expired one is deleted here.
							File.Delete(dotReadFile);
							var isTracked = message.TryGetIsTracked();
							if (isTracked.HasValue && isTracked.Value)
							{
								var ev = new DeliveryFailureEvent(message, new Error("The message expired while waiting on disc."));
								var reply = message.Reply(ev);
								messageStore.Store(reply);
							}
						}
						catch (Exception ex)
						{
							Log.ErrorFormat(ex, "Failed while expiring {0}", dotReadFile);
						}
						continue;
					}
					subscription.Accept(message);
				}
			}
			return any;
		}

		/// <summary>
		/// Reads a message from disk.
		/// </summary>
		/// <returns>False if the message could not be read.</returns>
		private bool TryReadMessageFile(string dotReadFile, out Message message)
		{
			try
			{
				using (var fileStream = File.OpenRead(dotReadFile))
				{
					using (var inputStream = sst.CreateReadStream(fileStream))
					{
						using (var streamReader = new StreamReader(inputStream))
						{
							message = Json.Deserialize<Message>(streamReader);
							return true;
						}
					}
				}
			}
			catch (Exception ex)
			{
				Log.ErrorFormat(ex, "Failed reading {0}", dotReadFile);
				try
				{
					// The unreadable file is set aside so it is not retried on every interval. A
					// failed rename leaves it as .read, and it is restored on the next
					// construction.
					File.Move(dotReadFile, dotReadFile + ".unreadable");
				}
				catch (Exception moveException)
				{
					Log.ErrorFormat(moveException, "Unable to discard {0}", dotReadFile);
				}
				message = null;
				return false;
			}
		}

		public void Accept(Message message, string pfFile)
		{
			if (pfFile == null) { throw new ArgumentNullException("pfFile"); }
			lock (sync)
			{
				// Returns while buffering, leaving the .pf file in place; ReadQueueFiles will
				// deliver it later, in order.
				if (isBuffering)
				{
					return;
				}
				if (!subscription.CanAccept)
				{
					isBuffering = true;
					// Don't delete .pf, as it's still waiting.
					return;
				}
				// The file is renamed before Accept so that the on-disk state shows the message as
				// claimed.
				File.Move(pfFile, pfFile + ".read");
				subscription.Accept(message);
			}
		}

		public bool TryRevoke(Guid messageId, out Message revokedMessage)
		{
			lock (sync)
			{
				if (subscription.TryRevoke(messageId, out revokedMessage))
				{
					return true;
				}

				if (isBuffering)
				{
					// As an inefficient fallback, scan the input queue directory to try and find the message on disk -
					// it may have been buffered but not yet imported.
					foreach (var messageFile in Directory.GetFiles(queueFolderPath, "*.pf"))
					{
						Message message;
						// The file is read in place without being claimed. If reading fails,
						// TryReadMessageFile renames it to .unreadable, which can hide a message
						// that is still pending.
						if (TryReadMessageFile(messageFile, out message) && message.Id == messageId)
						{
							// Found the message! Move the message file first so that no other reader picks it up...
							var dotRevoked = messageFile + ".revoked";
							try
							{
								// The rename is the claim. If it fails, another reader got the
								// file first, and the scan gives up without checking the remaining
								// files.
								File.Move(messageFile, dotRevoked);
							}
							catch (IOException ex)
							{
								// Message has been moved since being read from disk
								Log.Error(ex, "Unable to move revoked message file");
								break;
							}
							File.Delete(dotRevoked);
							revokedMessage = message;
							return true;
						}
					}
				}

				revokedMessage = null;
				return false;
			}
		}

		public bool TryAcceptEphemeral(Message message)
		{
			lock (sync)
			{
				// Ephemeral messages have no file, so when the subscription is full they are
				// refused; the caller must handle the false result.
				if (isBuffering)
				{
					return false;
				}
				if (!subscription.CanAccept)
				{
					isBuffering = true;
					return false;
				}
				subscription.Accept(message);
				return true;
			}
		}
	}
}
