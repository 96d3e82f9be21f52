/*
 * Adapts a plain dictionary to IEmailData. Each text property reads the entry whose key equals the
 * property's name, and the indexer reads any key the same way, so this["Subject"] and
 * IEmailData.Subject give the same value. Entries are cast to string only when read, so a missing
 * key (KeyNotFoundException for a Dictionary) or a non-string value fails on access rather than at
 * construction. The business-object lists are optional entries, and
 * GetMatchedBusinessObjectByMonitorId searches the matched list.
 */
using DataLayer.Email.Interfaces;

namespace DataLayer.Email
{
    using System;
    using System.Collections.Generic;
    public class EmailKeyValueData : IEmailData
    {
        #region Private Fields
        private readonly IDictionary<string, object> _data;
        #endregion
        #region Constructors
        public EmailKeyValueData(IDictionary<string, object> data)
        {
            // The dictionary is held by reference, not copied, so later changes to it show through
            // every property.
            _data = data;
        }
        #endregion
        #region Interface Implementations

        #region Indexer
        /// <summary>
        /// A null entry reads as null, while a value of any other type throws InvalidCastException.
        /// </summary>
        public string this[string key] => (string)_data[key];
        #endregion
        #region  IEmailData Properties

        /// <summary>
        /// These are explicit implementations, so they can be reached only through an IEmailData
        /// reference, not through an EmailKeyValueData variable.
        /// </summary>
        string IEmailData.MessageId => (string)_data["MessageId"];

        string IEmailData.From => (string)_data["From"];

        string IEmailData.Header => (string)_data["Header"];

        string IEmailData.ReplyTo => (string)_data["ReplyTo"];

        string IEmailData.Sender => (string)_data["Sender"];

        string IEmailData.To => (string)_data["To"];

        string IEmailData.CC => (string)_data["CC"];

        string IEmailData.BCC => (string)_data["BCC"];

        string IEmailData.TimeStamp => (string)_data["TimeStamp"];

        string IEmailData.BlockCount => (string)_data["BlockCount"];

        string IEmailData.Subject => (string)_data["Subject"];

        string IEmailData.SubjectID => (string)_data["SubjectID"];

        string IEmailData.Body => (string)_data["Body"];

        string IEmailData.BodyPlainText => (string)_data["BodyPlainText"];

        string IEmailData.BodyHTML => (string)_data["BodyHTML"];

        string IEmailData.AttachmentCount => (string)_data["AttachmentCount"];

        string IEmailData.DateTimeReceived => (string)_data["DateTimeReceived"];

        string IEmailData.DateTimeSent => (string)_data["DateTimeSent"];

        string IEmailData.EntireMessage => (string)_data["EntireMessage"];

        string IEmailData.EntireMessageSubjectFirst => (string)_data["EntireMessageSubjectFirst"];

        string IEmailData.FirstCC => (string)_data["FirstCC"];

        string IEmailData.FirstCCAddress => (string)_data["FirstCCAddress"];

        string IEmailData.FirstCCName => (string)_data["FirstCCName"];

        string IEmailData.FromJustAddress => (string)_data["FromJustAddress"];

        string IEmailData.FromJustName => (string)_data["FromJustName"];

        string IEmailData.HasAttachments => (string)_data["HasAttachments"];

        string IEmailData.HasCCLine => (string)_data["HasCCLine"];

        string IEmailData.Priority => (string)_data["Priority"];

        string IEmailData.RawSubject => (string)_data["RawSubject"];

        string IEmailData.SubjectBodyCombined => (string)_data["SubjectBodyCombined"];

        string IEmailData.ToFirstEntry => (string)_data["ToFirstEntry"];

        string IEmailData.ToFirstEntryJustAddress => (string)_data["ToFirstEntryJustAddress"];

        string IEmailData.ToFirstEntryJustName => (string)_data["ToFirstEntryJustName"];

        string IEmailData.InboxRecId => (string)_data["InboxRecId"];

        string IEmailData.ContactType => (string)_data["ContactType"];

        string IEmailData.ContactID => (string)_data["ContactID"];
        #endregion
        #region IEmailData Methods

        // the business objects, as the text fields, are values of the data under their property's name (none when absent)
        System.Collections.Generic.IList<IMatchedBusinessObject> IEmailData.MatchedBusinessObjects =>
            _data.TryGetValue("MatchedBusinessObjects", out object matched) && matched != null ? (IList<IMatchedBusinessObject>)matched : new List<IMatchedBusinessObject>();

        /// <summary>
        /// As with MatchedBusinessObjects, an absent or null entry yields a new empty list on each
        /// read, so items added to that list are not kept. A present entry must be an IList of this
        /// element type, or the cast throws.
        /// </summary>
        System.Collections.Generic.IList<IBusinessObjectReference> IEmailData.RelatedBusinessObjects =>
            _data.TryGetValue("RelatedBusinessObjects", out object related) && related != null ? (IList<IBusinessObjectReference>)related : new List<IBusinessObjectReference>();

        IMatchedBusinessObject IEmailData.GetMatchedBusinessObjectByMonitorId(string monitorId)
        {
            // Going through the interface property means an absent entry gives an empty list, and
            // the search then returns null.
            foreach (IMatchedBusinessObject matched in ((IEmailData)this).MatchedBusinessObjects)
            {
                // The comparison is ordinal and ignores case, and the first match wins.
                // string.Equals treats two nulls as equal, so a null monitorId matches an object
                // whose AdvancedMonitorRecId is null.
                if (string.Equals(matched.AdvancedMonitorRecId, monitorId, StringComparison.OrdinalIgnoreCase))
                {
                    return matched;
                }
            }
            return null;
        }
        #endregion
        #endregion
    }
}
