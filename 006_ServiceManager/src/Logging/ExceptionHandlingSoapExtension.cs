/*
 * Buffers each SOAP message in a MemoryStream so that web method exceptions returned as faults get
 * logged. ChainStream swaps in the buffer. Before deserialization the request is copied into it,
 * and after serialization the response is copied back to the transport stream, with any exception
 * logged first.
 */
using System;
using System.IO;
using System.Web.Services.Protocols;

namespace ServiceManager.Logging
{
    public class ExceptionHandlingSoapExtension : SoapExtension
    {
        private static readonly LogAccess _logger = new LogAccess();
        private Stream _originalStream;
        private Stream _chainedStream;

        public override Stream ChainStream(Stream stream)
        {
            // Both fields are replaced on every ChainStream call, and ProcessMessage copies
            // between the pair set last.
            _originalStream = stream;
            _chainedStream = new MemoryStream();
            return _chainedStream;
        }

        public override object GetInitializer(LogicalMethodInfo methodInfo, SoapExtensionAttribute attribute)
        {
            return methodInfo == null ? null : methodInfo.Name;
        }

        public override object GetInitializer(Type serviceType)
        {
            return serviceType == null ? null : serviceType.Name;
        }

        public override void Initialize(object initializer)
        {
        }

        public override void ProcessMessage(SoapMessage message)
        {
            switch (message.Stage)
            {
                case SoapMessageStage.BeforeDeserialize:
                    Copy(_originalStream, _chainedStream);
                    // Rewinds so the request is read from its first byte.
                    _chainedStream.Position = 0;
                    break;
                case SoapMessageStage.AfterSerialize:
                    if (message.Exception != null)
                    {
                        LogException(message);
                    }

                    // Serialization leaves the position at the end; without rewinding, nothing
                    // would reach the transport.
                    _chainedStream.Position = 0;
                    Copy(_chainedStream, _originalStream);
                    break;
            }
        }

        private static void LogException(SoapMessage message)
        {
            // Logs the inner exception when there is one, otherwise the fault itself; the method
            // name falls back to the SOAP action.
            Exception exception = message.Exception.InnerException ?? message.Exception;
            string method = message.MethodInfo == null ? message.Action : message.MethodInfo.Name;
            _logger.LogError(SubSystemID.SAAS_WEB_SERVICES, new LoggingContext(), exception,
                string.Format("Unhandled exception in web method '{0}' returned as SOAP fault", method));
        }

        private static void Copy(Stream from, Stream to)
        {
            if (from == null || to == null)
            {
                return;
            }

            from.CopyTo(to);
            to.Flush();
        }
    }
}
