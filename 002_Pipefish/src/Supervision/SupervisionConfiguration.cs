/*
 * Gathers the callbacks and per-operation settings for a supervised process and hands them out as
 * combined delegates. Each On* method layers a new handler onto the field's current one, and the
 * internal Get* methods give the result to the supervision code. An item failure goes through a
 * chain that stops at the first Handled answer: first-chance handlers first, then general ones,
 * then the matching OperationConfiguration.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Pipefish.Messages;
using Pipefish.Util;

namespace Pipefish.Supervision
{
	public class SupervisionConfiguration
	{
		/// <summary>
		/// Keyed by the operation object itself, so lookups use that object's Equals and
		/// GetHashCode; only Operation fills it.
		/// </summary>
		private readonly IDictionary<object, OperationConfiguration> operations = new Dictionary<object, OperationConfiguration>();

		/// <summary>
		/// Every hook starts as a no-op, or as a function returning NotHandled, so combining and
		/// invoking never meet a null delegate.
		/// </summary>
		private Action onProcessTimeoutAction = () => { };
		private Action onCancellingAction = () => { };
		private Action onCancelledAction = () => { };
		private Action<string, Exception> onFailedAction = (m, ex) => { };
		private Action onCancellationTimeoutAction = () => { };
		private Func<object, Guid, Error, Intervention> onItemFailureAction = (op, id, er) => Intervention.NotHandled;
		private Func<object, Guid, Error, Intervention> onFirstChanceItemFailureAction = (op, id, er) => Intervention.NotHandled;
		private Action<object, Guid> onItemCompletionAction = (op, id) => { };

		public TimeSpan? ProcessTimeout { get; set; }

		public bool FailOnError { get; set; }

		public SupervisionConfiguration()
		{
			// Set explicitly, so a new configuration fails on error until a caller sets this to
			// false.
			FailOnError = true;
		}

		public OperationConfiguration Operation(object operation)
		{
			if (operation == null)
			{
				throw new ArgumentNullException("operation");
			}

			var operationConfiguration = new OperationConfiguration();
			// Dictionary.Add throws ArgumentException if the same operation is configured twice.
			operations.Add(operation, operationConfiguration);
			return operationConfiguration;
		}

		public void OnProcessTimeout(Action onProcessTimeout)
		{
			if (onProcessTimeout == null)
			{
				throw new ArgumentNullException("onProcessTimeout");
			}

			onProcessTimeoutAction = DelegateUtil.Combine(onProcessTimeoutAction, onProcessTimeout);
		}

		public void OnCancelling(Action onCancelling)
		{
			if (onCancelling == null)
			{
				throw new ArgumentNullException("onCancelling");
			}

			onCancellingAction = DelegateUtil.Combine(onCancellingAction, onCancelling);
		}

		public void OnCancelled(Action onCancelled)
		{
			if (onCancelled == null)
			{
				throw new ArgumentNullException("onCancelled");
			}

			onCancelledAction = DelegateUtil.Combine(onCancelledAction, onCancelled);
		}

		[SuppressMessage("Microsoft.Design", "CA1062")]
		public void OnFailed(Action<string, Exception> onFailed)
		{
			if (onFailed == null)
			{
				throw new ArgumentNullException("onFailed");
			}

			onFailedAction = DelegateUtil.Combine(onFailedAction, onFailed);
		}

		public void OnCancellationTimeout(Action onCancellationTimeout)
		{
			if (onCancellationTimeout == null)
			{
				throw new ArgumentNullException("onCancellationTimeout");
			}

			onCancellationTimeoutAction = DelegateUtil.Combine(onCancellationTimeoutAction, onCancellationTimeout);
		}

		public void OnOperationItemFailure(Func<object, Guid, Error, Intervention> onItemFailure)
		{
			if (onItemFailure == null)
			{
				throw new ArgumentNullException("onItemFailure");
			}

			// The existing chain is captured, and the new handler runs only when that chain does
			// not return Handled. Example: with A then B registered, if A returns Handled, B is
			// never called.
			var previous = onItemFailureAction;
			onItemFailureAction = (op, id, er) =>
			{
				if (previous(op, id, er) == Intervention.Handled) return Intervention.Handled;
				return onItemFailure(op, id, er);
			};
		}

		public void OnOperationFirstChanceItemFailure(Func<object, Guid, Error, Intervention> onFirstChanceItemFailure)
		{
			if (onFirstChanceItemFailure == null)
			{
				throw new ArgumentNullException("onFirstChanceItemFailure");
			}

			var previous = onFirstChanceItemFailureAction;
			onFirstChanceItemFailureAction = (op, id, er) =>
			{
				if (previous(op, id, er) == Intervention.Handled) return Intervention.Handled;
				return onFirstChanceItemFailure(op, id, er);
			};
		}

		public void OnOperationItemCompletion(Action<object, Guid> onItemCompletion)
		{
			if (onItemCompletion == null)
			{
				throw new ArgumentNullException("onItemCompletion");
			}

			onItemCompletionAction = DelegateUtil.Combine(onItemCompletionAction, onItemCompletion);
		}

		/// <summary>
		/// Each registration replaces the field with a new delegate, so a delegate already obtained
		/// here does not include handlers registered later.
		/// </summary>
		internal Action GetProcessTimeoutAction()
		{
			return onProcessTimeoutAction;
		}

		internal Action GetCancellingAction()
		{
			return onCancellingAction;
		}

		internal Action GetCancelledAction()
		{
			return onCancelledAction;
		}

		internal Action<string, Exception> GetFailedAction()
		{
			return onFailedAction;
		}

		internal Action GetCancellationTimeoutAction()
		{
			return onCancellationTimeoutAction;
		}

		/// <summary>
		/// Unlike the getters above, this closure reads the handler fields and the dictionary each
		/// time it runs, so later registrations still count.
		/// </summary>
		internal Func<Guid, Error, Intervention> GetOperationItemFailureHandler(object operation)
		{
			return (id, er) =>
			{
				if (onFirstChanceItemFailureAction(operation, id, er) == Intervention.Handled) return Intervention.Handled;
				if (onItemFailureAction(operation, id, er) == Intervention.Handled) return Intervention.Handled;
				OperationConfiguration operationConfiguration;
				// Reached only when neither global chain handled the failure; an unconfigured
				// operation stays NotHandled.
				if (operations.TryGetValue(operation, out operationConfiguration))
				{
					return operationConfiguration.GetItemFailureHandler()(id, er);
				}
				return Intervention.NotHandled;
			};
		}

		/// <summary>
		/// Global completion callbacks run first, then the operation's own, which are skipped if it
		/// has no configuration.
		/// </summary>
		internal Action<Guid> GetOperationItemCompletionHandler(object operation)
		{
			return (id) =>
			{
				onItemCompletionAction(operation, id);
				OperationConfiguration operationConfiguration;
				if (operations.TryGetValue(operation, out operationConfiguration))
				{
					operationConfiguration.GetItemCompletionHandler()(id);
				}
			};
		}

		/// <summary>
		/// Only the operation's own handler runs; with no configuration the action does nothing.
		/// </summary>
		internal Action GetOperationCompletionHandler(object operation)
		{
			return () =>
			{
				OperationConfiguration operationConfiguration;
				if (operations.TryGetValue(operation, out operationConfiguration))
				{
					operationConfiguration.GetCompletionHandler()();
				}
			};
		}
	}
}
