/*
 * Base component that delivers Error and UserState events to subscribers, optionally marshalling
 * them onto the thread of a synchronizing object such as a UI form. Worker code enters through
 * RunWorker, which calls the overridable Execute with a WorkItem and routes any exception into
 * Error; Marshal lets other code report progress or failures the same way. Subscribing and
 * unsubscribing are lock-free, and every event goes through InvokeHandler, which picks a blocking
 * Invoke, a queued BeginInvoke or a direct call on the current thread.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Text;
using System.ComponentModel.Design;

namespace Briderix.Mail
{
	[ToolboxItem(false)]
	public class ComponentBase : Component
	{
		private ISynchronizeInvoke syncObject;

		private EventHandler<UserStateEventArgs> userStateHandler;

		private EventHandler<ErrorEventArgs> errorHandler;

		internal ComponentBase()
		{
			Encoding = Encoding.Default;
			Tag = null;
			SyncRoot = new object();
		}

		[DefaultValue(null)]
		[Category("Marshaling Data")]
		[Description("The object used to marshal data to the UI thread (for raising events).")]
		public ISynchronizeInvoke SynchronizingObject
		{
			get
			{
				// At design time with no object set, borrows the designer's root component when it
				// implements ISynchronizeInvoke and caches it in the field; any failure while
				// asking the designer is swallowed, so the getter just returns the current field.
				try
				{
					if (syncObject == null && DesignMode)
					{
						var designerHost = (IDesignerHost)GetService(typeof (IDesignerHost));
						if (designerHost != null && designerHost.RootComponent != null &&
							designerHost.RootComponent is ISynchronizeInvoke)
						{
							syncObject = designerHost.RootComponent as ISynchronizeInvoke;
						}
					}
				}
				catch (Exception)
				{
				}
				return syncObject;
			}
			set
			{
				syncObject = value;
			}
		}

		[Category("Marshaled Data")]
		[Description("Raised when an unhandled Exception is thrown on a worker thread or Marshal(Exception) is used.")]
		public event EventHandler<ErrorEventArgs> Error
		{
			add
			{
				// Lock-free subscribe: combines the new handler with a snapshot and publishes it
				// only if the field still holds that snapshot; if another thread changed it
				// meanwhile, CompareExchange returns the newer value and the loop retries with it.
				var handler = errorHandler;
				EventHandler<ErrorEventArgs> comparand;
				do
				{
					comparand = handler;
					var updated = (EventHandler<ErrorEventArgs>)Delegate.Combine(comparand, value);
					handler = Interlocked.CompareExchange(ref errorHandler, updated, comparand);
				} while (handler != comparand);
			}
			remove
			{
				var handler = errorHandler;
				EventHandler<ErrorEventArgs> comparand;
				do
				{
					comparand = handler;
					var updated = (EventHandler<ErrorEventArgs>)Delegate.Remove(comparand, value);
					handler = Interlocked.CompareExchange(ref errorHandler, updated, comparand);
				} while (handler != comparand);
			}
		}

		[Description("Raised when Marshal(string, object) is used.")]
		[Category("Marshaled Data")]
		public event EventHandler<UserStateEventArgs> UserState
		{
			add
			{
				// Same compare-and-swap retry loop as the Error accessors, so concurrent add and
				// remove calls never lose a handler.
				var handler = userStateHandler;
				EventHandler<UserStateEventArgs> comparand;
				do
				{
					comparand = handler;
					var updated = (EventHandler<UserStateEventArgs>)Delegate.Combine(comparand, value);
					handler = Interlocked.CompareExchange(ref userStateHandler, updated, comparand);
				} while (handler != comparand);
			}
			remove
			{
				var handler = userStateHandler;
				EventHandler<UserStateEventArgs> comparand;
				do
				{
					comparand = handler;
					var updated = (EventHandler<UserStateEventArgs>)Delegate.Remove(comparand, value);
					handler = Interlocked.CompareExchange(ref userStateHandler, updated, comparand);
				} while (handler != comparand);
			}
		}

		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public virtual Encoding Encoding { get; set; }

		[DefaultValue(null)]
		[Browsable(false)]
		public object Tag { get; set; }

		[Browsable(false)]
		public object SyncRoot { get; private set; }

		public void Marshal(string message, object state)
		{
			OnUserState(new UserStateEventArgs(message, state));
		}

		public void Marshal(Exception exception)
		{
			OnError(new ErrorEventArgs(exception));
		}

		internal virtual void Execute(WorkItem item)
		{
		}

		internal void RunWorker(object state)
		{
			// A thread's name can be assigned only once, so it is set only when empty; any
			// exception from Execute is raised through Error instead of escaping the worker
			// thread.
			try
			{
				if (Thread.CurrentThread.Name == null)
				{
					Thread.CurrentThread.Name = "PowerTCP Worker";
				}
				Execute(state as WorkItem);
			}
			catch (Exception exception)
			{
				Marshal(exception);
			}
		}

		internal void InvokeHandler(Delegate handler, EventArgs args, bool synchronous)
		{
			// A null handler does nothing. When the synchronizing object reports another thread,
			// synchronous calls block on Invoke and others are queued with BeginInvoke; otherwise
			// the handler runs here through DynamicInvoke, with this component as sender.
			if (handler != null)
			{
				if (SynchronizingObject != null && SynchronizingObject.InvokeRequired)
				{
					if (synchronous)
					{
						SynchronizingObject.Invoke(handler, new object[]
						{
							this,
							args
						});
						return;
					}
					SynchronizingObject.BeginInvoke(handler, new object[]
					{
						this,
						args
					});
					return;
				}
				handler.DynamicInvoke(new object[]
				{
					this,
					args
				});
			}
		}

		protected virtual void OnUserState(UserStateEventArgs e)
		{
			// Passes false, so a marshalled call is queued and the raising thread does not wait
			// for it.
			InvokeHandler(userStateHandler, e, false);
		}

		protected virtual void OnError(ErrorEventArgs e)
		{
			InvokeHandler(errorHandler, e, false);
		}

		/// <summary>
		/// Pairs a callback with its arguments for Execute; RunWorker receives it as the untyped
		/// state object.
		/// </summary>
		internal class WorkItem
		{
			internal readonly object[] arguments;

			internal readonly Delegate callback;

			internal WorkItem(Delegate callback, params object[] arguments)
			{
				this.arguments = arguments;
				this.callback = callback;
			}
		}
	}
}
