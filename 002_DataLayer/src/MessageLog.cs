/*
 * Holds one message entry: the MessageEnum that selects its template and severity, the parameters
 * that fill the template, and details of the table, record and metadata it concerns. Message and
 * SeverityValue are recomputed through MessageHelper on every read, so they follow later changes
 * to ExceptionMessageEnum or ReplacementValues. Clone gives a copy whose parameter dictionary can
 * be changed without affecting the original entry.
 */
using System.Collections.Generic;

namespace DataLayer
{
    public class MessageLog
    {
        public MessageEnum ExceptionMessageEnum;
        /// <summary>
        /// Passed as the placeholder values to GenerateMessage; null is allowed and is treated
        /// there as having no parameters.
        /// </summary>
        public MessageParameters ReplacementValues;
        public MessageLevels MessageLevel = MessageLevels.Normal;
        public MetaDataTypeEnum MetadataType;
        public MetadataSubTypeEnum MetadataSubType;
        public BatchModeEnum BatchMode;
        public string TableType = "U";        

        private string _tableName;
        public string RecId;
        public string _boRef;

        public string BORef
        {
            get
            {
                // BORef never returns null: a null _boRef reads as "(Unknown)". Because Clone
                // copies through this getter, the clone of an entry with a null _boRef stores
                // "(Unknown)" as its actual value.
                if (_boRef != null)
                {
                    return _boRef;
                }

                return "(Unknown)";
            }
            set { _boRef = value; }
        }

        public string TableName
        {
            get
            {
                return _tableName;
            }
            set
            {
                _tableName = value;
            }
        }

        public string TableIdValue { get; set; }

        public string JsonIdValue { get; set; }
        public string Message
        {
            get
            {
                // Rebuilt by reflection on each read rather than stored.
                return MessageHelper.GenerateMessage(ExceptionMessageEnum, ReplacementValues);
            }
        }

        public MessageLogSeverityEnum SeverityValue
        {
            get
            {
                // Can throw for a value that is not a single defined member, because
                // LookupSeverity catches nothing.
                return MessageHelper.LookupSeverity(ExceptionMessageEnum);
            }
        }

        public string Severity
        {
            get { return SeverityValue.ToString(); }
        }

        public string MessageType
        {
            get
            {
                return ExceptionMessageEnum.ToString();
            }
        }

        public string MetadataTypeName
        {
            get
            {
                return MetadataType.ToString();
            }
        }

        public string MetadataSubTypeName
        {
            get
            {
                return MetadataSubType.ToString();
            }
        }

        public string BatchModeName
        {
            get
            {
                return BatchMode.ToString();
            }
        }

        public MessageLog Clone()
        {
            // ReplacementValues gets a new dictionary holding the same entries, so adding or
            // removing keys on the clone leaves the original alone, though the value objects are
            // shared. The null check is needed because the copy constructor passes its argument to
            // the Dictionary constructor, which throws on null.
            return new MessageLog
                       {
                           BORef = BORef,
                           MetadataType = MetadataType,
                           MetadataSubType = MetadataSubType,
                           MessageLevel = MessageLevel,
                           BatchMode = BatchMode,
                           TableType = TableType,
                           TableName = TableName,
                           TableIdValue = TableIdValue,
                           JsonIdValue = JsonIdValue,
                           ExceptionMessageEnum = ExceptionMessageEnum,
                           ReplacementValues = ReplacementValues == null ? null : new MessageParameters(ReplacementValues),
                           RecId = RecId
                       };
        }
    }


    /// <summary>
    /// Contains any parameter used in message creation
    /// </summary>
    public class MessageParameters : Dictionary<string, object>
    {
        public MessageParameters()
        { }

        /// <summary>
        /// Copies every key and value of the given instance into the new dictionary, which uses the
        /// default key comparer.
        /// </summary>
        public MessageParameters(MessageParameters MessageParameters) : base(MessageParameters)
        {
        }
    }
}
