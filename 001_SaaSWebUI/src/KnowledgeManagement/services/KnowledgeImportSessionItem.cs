namespace SaaS.WebUI.KnowledgeManagement.services
{
    /// <summary>
    /// Represents a session item.
    /// </summary>
    [System.Runtime.Serialization.DataContract]
    public class KnowledgeImportSessionItem
    {
        /// <summary>
        /// Gets or sets the unique identifier of the session item.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string ID
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the item id.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string ItemID
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the file date.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public System.DateTime FileDate
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the session id.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string SessionID
        {
            get;
            set;
        }

        [System.Runtime.Serialization.DataMember]
        public KnowledgeImportOperationStatus OperationStatus
        {
            get;
            set;
        }

        [System.Runtime.Serialization.DataMember]
        public string OperationStatusInfo
        {
            get;
            set;
        }

        [System.Runtime.Serialization.DataMember]
        public string ArticleId
        {
            get;
            set;
        }

        [System.Runtime.Serialization.DataMember]
        public string Path
        {
            get;
            set;
        }

        [System.Runtime.Serialization.DataMember]
        public string FileName
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the user that last modified the record.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string LastModBy
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the user that originally created the record.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string CreatedBy
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the date and time the record was last modified.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public System.DateTime LastModDateTime
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the date and time the record was created.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public System.DateTime CreatedDateTime
        {
            get;
            set;
        }
    }
}
