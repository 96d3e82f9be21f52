/*
 * Exception for thumbnail generation that carries a ThumbnailGeneratorExceptionType and, from the
 * second constructor, an AutoResetEvent; both are read-only after construction.
 */
using System;
using System.Threading;
using ServiceManager.Logging;

namespace SaaS.WebUI.ThumbnailGenerator.controllers
{
    public class ThumbnailGeneratorException : Exception
    {
        private static readonly LogAccess _logger = new LogAccess();
        private ThumbnailGeneratorExceptionType _extype;
        private AutoResetEvent _waitForEvent;
        public  AutoResetEvent WaitForEvent
        {
            get 
            {
                return _waitForEvent;
            }

        }
        public  ThumbnailGeneratorExceptionType ExType
        {
            get 
            {
                return _extype;
            }

        }

        /// <summary>
        /// With this constructor WaitForEvent stays null.
        /// </summary>
        public ThumbnailGeneratorException(string msg, ThumbnailGeneratorExceptionType extype) : base(msg) 
        {
            _extype = extype;
        }

        /// <summary>
        /// Hands the event to whoever catches the exception; the exception itself never signals or
        /// waits on it.
        /// </summary>
        public ThumbnailGeneratorException(string msg, ThumbnailGeneratorExceptionType extype, AutoResetEvent waitForEvent)
            : base(msg)
        {
            _extype = extype; _waitForEvent = waitForEvent;
        }

    }
}
