/*
 * Plain data model for one EmailProperties row; InboxMonitorItemRepository reflects over its
 * public properties to choose the columns it selects, then maps each row onto it.
 */
namespace DataLayer.Email.Definition
{
    using System;

    public class EmailProperties
    {
        public const string EmailPropertyPrefix = "Email-";
        public string RecId { get; internal set; }
        public string PropertyDisplayName { get; internal set; }
        public string PropertyName { get; set; }
        public bool? ReadOnly { get; internal set; }

        public string LastModBy { get; internal set; }
        public string CreatedBy { get; internal set; }
        public DateTime LastModDateTime { get; internal set; }
        public DateTime CreatedDateTime { get; internal set; }
    }
}
