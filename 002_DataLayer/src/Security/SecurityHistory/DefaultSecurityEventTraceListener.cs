/*
 * Observer that stores each security event it receives. Events whose runtime type is
 * AuthorizedSecurityEvent or a subclass, such as PassiveActionSecurityEvent, go to the authorized
 * history controller; all others go to the anonymous one. Completion and error notifications are
 * ignored.
 */
using System;

namespace DataLayer.Security.SecurityHistory
{
    public class DefaultSecurityEventTraceListener:IObserver<SecurityEvent>
    {
        private IAuthorizedSecurityHistoryController AuthorizedEventController { get; set; }
        private IAnonymousSecurityHistoryController AnonymousEventController { get; set; }
        public DefaultSecurityEventTraceListener(IAuthorizedSecurityHistoryController authorizedEventController,
            IAnonymousSecurityHistoryController anonymousEventController)
        {
            AuthorizedEventController = authorizedEventController;
            AnonymousEventController = anonymousEventController;
        }

        public void OnCompleted()
        {
            // do nothing
        }

        public void OnError(Exception error)
        {
            // do nothing
        }

        public void OnNext(SecurityEvent value)
        {
            // IsAssignableFrom on the runtime type also matches subclasses. A null value throws
            // NullReferenceException at GetType.
            if (typeof(AuthorizedSecurityEvent).IsAssignableFrom(value.GetType()))
            {
                // insert authorized event
                AuthorizedEventController.InsertEvent((AuthorizedSecurityEvent)value);
            }
            else
            {
                // insert anonymous event
                AnonymousEventController.InsertEvent(value);
            }
        }
    }
}
