using System;
using System.Collections.Generic;
using DataLayer.Expressions;

namespace DataLayer.Email.Interfaces;

public interface IBusinessObjectReference
{
    string RecId { get; }

    string BusObType { get; }
}

/// <summary>
/// An instance of this can contain direct references to Business objects to query against and it is also
/// the representative for all the properties available on the Inboxed email message
/// </summary>
public interface IEmailData
{
    /// <summary>
    /// Every member is a string; where ExpressionFunctionField names int, DateTime or bool, that
    /// type is declared beside the text value.
    /// </summary>
    string this[string key] { get; }

    string MessageId { get; }

    [ExpressionFunctionField]
    string From { get; }

    [ExpressionFunctionField]
    string Header { get; }

    string ReplyTo { get; }

    string Sender { get; }

    [ExpressionFunctionField]
    string To { get; }

    [ExpressionFunctionField]
    string CC { get; }

    string BCC { get; }

    string TimeStamp { get; }

    string BlockCount { get; }

    [ExpressionFunctionField]
    string Subject { get; }

    string SubjectID { get; }

    string Body { get; }

    [ExpressionFunctionField]
    string BodyPlainText { get; }

    [ExpressionFunctionField]
    string BodyHTML { get; }

    [ExpressionFunctionField(typeof(int))]
    string AttachmentCount { get; }

    [ExpressionFunctionField(typeof(DateTime))]
    string DateTimeReceived { get; }

    [ExpressionFunctionField(typeof(DateTime))]
    string DateTimeSent { get; }

    [ExpressionFunctionField]
    string EntireMessage { get; }

    [ExpressionFunctionField]
    string EntireMessageSubjectFirst { get; }

    [ExpressionFunctionField]
    string FirstCC { get; }

    [ExpressionFunctionField]
    string FirstCCAddress { get; }

    [ExpressionFunctionField]
    string FirstCCName { get; }

    [ExpressionFunctionField]
    string FromJustAddress { get; }

    [ExpressionFunctionField]
    string FromJustName { get; }

    [ExpressionFunctionField(typeof(bool))]
    string HasAttachments { get; }

    [ExpressionFunctionField]
    string HasCCLine { get; }
        
    [ExpressionFunctionField]
    string Priority { get; }

    string RawSubject { get; }

    [ExpressionFunctionField]
    string SubjectBodyCombined { get; }

    [ExpressionFunctionField]
    string ToFirstEntry { get; }

    [ExpressionFunctionField]
    string ToFirstEntryJustAddress { get; }

    [ExpressionFunctionField]
    string ToFirstEntryJustName { get; }

    string InboxRecId { get; }

    [ExpressionFunctionField]
    string ContactType { get; }

    [ExpressionFunctionField]
    string ContactID { get; }

    /// <summary>
    /// Matched objects carry AdvancedMonitorRecId; RelatedBusinessObjects holds plain references
    /// without it.
    /// </summary>
    IList<IMatchedBusinessObject> MatchedBusinessObjects { get; }

    IList<IBusinessObjectReference> RelatedBusinessObjects { get; }

    IMatchedBusinessObject GetMatchedBusinessObjectByMonitorId(string monitorId);
}

/// <summary>
/// One of possibly many business objects that matched the email sent to the system
/// </summary>
public interface IMatchedBusinessObject : IBusinessObjectReference
{
    /// <summary>
    /// Inherits RecId and BusObType from IBusinessObjectReference.
    /// </summary>
    string AdvancedMonitorRecId { get; }
}

/// <summary>
/// This is a wrapper around an SDK call to gmail
/// </summary>
public interface IGmailService
{
    /// <summary>
    /// Takes a System.Net.Mail.MailMessage and returns nothing.
    /// </summary>
    void Send(System.Net.Mail.MailMessage message);
}
