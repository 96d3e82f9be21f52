/*
 * Base exception that keeps a technical message, held in Exception.Message, apart from a text
 * meant for users, with flags for localization, readiness for display and logging.
 * ExceptionMessage and GetSaasExceptionData turn this state into transferable objects, and the
 * serialization constructor and GetObjectData carry the localized text and the three flags across
 * serialization.
 */
using System;
using System.Runtime.Serialization;
using SaaS.Shared;

namespace SaaS.Exceptions
{
    [Serializable]
    public class ExceptionBase : Exception
    {
        public ExceptionBase()
        {
        }

        /// <summary>
        /// A null message reaches the base constructor as null and leaves the localized text and
        /// flags at their defaults.
        /// </summary>
        public ExceptionBase(ExceptionMessage message)
            : base(message?.InternalMessage)
        {
            SetMessage(message);
        }

        public ExceptionBase(ExceptionMessage message, Exception innerException)
            : base(message?.InternalMessage, innerException)
        {
            SetMessage(message);
        }

        protected ExceptionBase(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            // Reads back the names GetObjectData writes; a name missing from the stream makes
            // these calls throw.
            LocalizedMessage = info.GetString(nameof(LocalizedMessage));
            IsLocalized = info.GetBoolean(nameof(IsLocalized));
            IsUIReady = info.GetBoolean(nameof(IsUIReady));
            IsLogged = info.GetBoolean(nameof(IsLogged));
        }

        public string LocalizedMessage { get; set; }

        public string InternalMessage => base.Message;

        public bool IsLocalized { get; set; }

        public bool IsUIReady { get; set; }

        public bool IsLogged { get; set; }

        public string LogEntryId { get; set; }

        public ExceptionMessage ExceptionMessage => new ExceptionMessage
        {
            InternalMessage = InternalMessage,
            LocalizedMessage = LocalizedMessage ?? InternalMessage,
            IsLocalized = IsLocalized
        };

        public SaasExceptionData GetSaasExceptionData()
        {
            // ExceptionType and ErrorCode both get the runtime type name, so a subclass reports
            // its own name; Timestamp is the time of this call, not of the throw.
            return new SaasExceptionData
            {
                Message = LocalizedMessage ?? InternalMessage,
                InternalMessage = InternalMessage,
                ExceptionType = GetType().Name,
                ErrorCode = GetType().Name,
                StackTrace = StackTrace,
                Timestamp = DateTime.UtcNow,
                IsLogged = IsLogged,
                IsUIReady = IsUIReady,
                LogEntryId = LogEntryId
            };
        }

        private void SetMessage(ExceptionMessage message)
        {
            if (message == null)
            {
                return;
            }

            // Without a localized text the internal text is used in its place.
            LocalizedMessage = message.LocalizedMessage ?? message.InternalMessage;
            IsLocalized = message.IsLocalized;
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue(nameof(LocalizedMessage), LocalizedMessage);
            info.AddValue(nameof(IsLocalized), IsLocalized);
            info.AddValue(nameof(IsUIReady), IsUIReady);
            info.AddValue(nameof(IsLogged), IsLogged);
        }
    }
}
