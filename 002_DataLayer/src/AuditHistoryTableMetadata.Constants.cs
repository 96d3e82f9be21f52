/*
 * Holds fixed names used to read audit history: the key field, the relationship name, the
 * event-type lookup table and its join suffix, the flags that mark enum, updated-record and
 * event-type fields, and the date, user and description field names.
 * AuditHistoryUpdatedRecIdFieldFlag and AuditUserNameFieldName take their values from
 * AuditObjectRecIdFieldName and AuditHistoryUserFieldName.
 */
namespace DataLayer
{
    public static partial class AuditHistoryTableMetadata
    {
        public const string PKFieldName = "RecId";
        public const string RelationshipName = "AuditHistory";
        public const string AuditEventTypeTableName = "AuditHistoryEventTypes";
        public const string AuditEventTypeJoinSuffix = "eventtypes";
        public const string EnumIntFieldFlag = "EnumInt";
        public const string EnumStringFieldFlag = "EnumString";
        /// <summary>
        /// The flag is the field name itself, so if AuditObjectRecIdFieldName changes, this flag
        /// changes with it.
        /// </summary>
        public const string AuditHistoryUpdatedRecIdFieldFlag = AuditObjectRecIdFieldName;
        public const string AuditHistoryEventTypeFieldFlag = "AuditHistoryEventType";
        public const string AuditEvendDateFieldName = "AuditHistoryDateTime";
        public const string AuditUserNameFieldName = AuditHistoryUserFieldName;
        public const string AuditEvendDescriptionFieldName = "AuditHistoryDescription";
    }
}
