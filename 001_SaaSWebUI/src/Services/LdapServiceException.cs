using System;
using System.Runtime.Serialization;
using System.Security.Permissions;

using SaaS.Exceptions;
using SaaS.Shared;

namespace SaaS.WebUI.Services;

/// <summary>
/// An exception to be thrown in the Ldap Service
/// </summary>
[Serializable()]
public class LdapServiceException : ExceptionBase
{
    /// <summary>
    /// Default constructor for <see cref="LdapServiceException"/> class. 
    /// </summary>
    public LdapServiceException()
        : base()
    {
    }
    /// <summary>
    /// A constructor for the <see cref="LdapServiceException"/> class
    /// which takes a message.
    /// </summary>
    /// <param name="message">the exception message</param>
    public LdapServiceException(ExceptionMessage message)
        : base(message)
    {
    }
    /// <summary>
    /// A constructor for the <see cref="LdapServiceException"/> class
    /// which takes a message and an InnerException.
    /// </summary>
    /// <param name="message">the exception message</param>
    /// <param name="innerException">the inner exception that
    /// is passed to the base</param>
    public LdapServiceException(ExceptionMessage message, Exception innerException)
    : base(message, innerException)
    {
    }
    /// <summary>
    ///  Constructor for Binary Serialization
    /// </summary>
    /// <param name="info">Serializationinfo</param>
    /// <param name="context">Streaming context</param>
    public LdapServiceException(SerializationInfo info, StreamingContext context) : base(info, context)
    {
    }

}
