/*
 * A single process-wide observable that passes SecurityEvent objects to its subscribers. Subscribe
 * adds an observer under a lock and returns a handle whose Dispose removes it. TraceEvent copies
 * the observer list under the same lock and calls each observer outside it. An observer may
 * therefore subscribe or unsubscribe during a callback without affecting the delivery in progress.
 * OnCompleted is never called.
 */
using System;
using System.Collections.Generic;

namespace DataLayer.Security.SecurityHistory
{
	public sealed class SecurityTrace : IObservable<SecurityEvent>
	{
		private static readonly SecurityTrace _instance = new SecurityTrace();

		private readonly object _sync = new object();
		private readonly List<IObserver<SecurityEvent>> _observers = new List<IObserver<SecurityEvent>>();

		private SecurityTrace()
		{
		}

		public static SecurityTrace Instance
		{
			get { return _instance; }
		}

		public IDisposable Subscribe(IObserver<SecurityEvent> observer)
		{
			if (observer == null)
			{
				throw new ArgumentNullException(nameof(observer));
			}

			lock (_sync)
			{
				// Subscribing the same observer twice keeps a single entry. Disposing either
				// returned handle removes it.
				if (!_observers.Contains(observer))
				{
					_observers.Add(observer);
				}
			}

			return new Unsubscriber(this, observer);
		}

		public void TraceEvent(SecurityEvent securityEvent)
		{
			if (securityEvent == null)
			{
				// A null event is dropped silently.
				return;
			}

			IObserver<SecurityEvent>[] observers;
			lock (_sync)
			{
				// A copy is taken, so callbacks run without holding the lock.
				observers = _observers.ToArray();
			}

			foreach (IObserver<SecurityEvent> observer in observers)
			{
				try
				{
					observer.OnNext(securityEvent);
				}
				catch (Exception ex)
				{
					// If OnNext throws, the error goes to that observer's OnError. If OnError
					// throws too, the exception reaches the caller and later observers are
					// skipped.
					observer.OnError(ex);
				}
			}
		}

		public void TraceEvent(string tenantId, SecurityEventType eventType, string message, string userId = null)
		{
			TraceEvent(new SecurityEvent(tenantId, eventType) { Message = message, UserId = userId });
		}

		private sealed class Unsubscriber : IDisposable
		{
			private readonly SecurityTrace _trace;
			private readonly IObserver<SecurityEvent> _observer;

			public Unsubscriber(SecurityTrace trace, IObserver<SecurityEvent> observer)
			{
				_trace = trace;
				_observer = observer;
			}

			public void Dispose()
			{
				lock (_trace._sync)
				{
					_trace._observers.Remove(_observer);
				}
			}
		}
	}
}
