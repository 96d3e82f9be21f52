using System;

namespace SaaS.WebUI.RestAPI.Exceptions
{
    [Serializable()]
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    public class DtoValidationFailureException : Exception
    {
        public DtoValidationFailureException()
        {
        }

        public DtoValidationFailureException(string message)
            : base(message)
        {
        }

        public DtoValidationFailureException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }

    [Serializable()]
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    public class VendorRequestFailureException : Exception
    {
        public VendorRequestFailureException()
        {
        }

        public VendorRequestFailureException(string message)
            : base(message)
        {
        }

        public VendorRequestFailureException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
    
    [Serializable()]
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    public class HttpRequestFailureException : System.Net.WebException
    {
        /// <summary>
        /// Exception thrown when an API request fails
        /// </summary>
        /// <param name="message">Exception message</param>
        public HttpRequestFailureException(string message) : base(message)
        {
            IsSuccessful = false;
            IsUnAuthorised = true;
        }

        /// <summary>
        /// Exception thrown when an API request fails
        /// </summary>
        /// <param name="message">Exception message</param>
        /// <param name="inner">Inner Exception</param>
        public HttpRequestFailureException(string message, Exception inner) : base(message, inner)
        {
            IsSuccessful = false;
            IsUnAuthorised = true;
        }

        /// <summary>
        /// Exception thrown when an API request fails
        /// </summary>
        /// <param name="message">Exception message</param>
        /// <param name="isUnAuthorised">Whether API request has been authorised</param>
        public HttpRequestFailureException(string message, bool isUnAuthorised) : base(message)
        {
            IsSuccessful = false;
            IsUnAuthorised = isUnAuthorised;
        }
        /// <summary>
        /// Exception thrown when an API request fails
        /// </summary>
        public HttpRequestFailureException()
        {
            IsSuccessful = false;
            IsUnAuthorised = true;
        }
        /// <summary>
        /// True when the API called is successful
        /// </summary>
        public bool IsSuccessful { get; set; } = true;
        /// <summary>
        /// True when the API call returns an error due to all authentication and authorisation failures
        /// </summary>
        public bool IsUnAuthorised { get; set; }
    }

    /// <summary>
    /// Neurons Bots configuration exception
    /// </summary>
    public class NeuronsBotsConfigurationException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="NeuronsBotsConfigurationException"/> class.
        /// </summary>
        public NeuronsBotsConfigurationException() { }
        /// <summary>
        /// Initializes a new instance of the <see cref="NeuronsBotsConfigurationException"/> class.
        /// </summary>
        /// <param name="message">The even message</param>
        public NeuronsBotsConfigurationException(string message) : base(message) { }

        /// <summary>
        /// Initializes a new instance of the <see cref="NeuronsBotsConfigurationException"/> class.
        /// </summary>
        /// <param name="message">The even message</param>
        /// <param name="innerException">The inner exception</param>
        public NeuronsBotsConfigurationException(string message, Exception innerException) : base(message, innerException) { }
    }
}
