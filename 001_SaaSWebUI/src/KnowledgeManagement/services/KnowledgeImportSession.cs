namespace SaaS.WebUI.KnowledgeManagement.services
{
    /// <summary>
    /// Represents an import session of knowledge results.
    /// </summary>
    [System.Runtime.Serialization.DataContract]
    public class KnowledgeImportSession
    {
        /// <summary>
        /// Gets or sets the unique identifier of the import session.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string ID
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the host id.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string HostID
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the source type.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public KnowledgeImportSourceType SourceType
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the number of imported articles.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public int ImportedCount
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the number of errors.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public int ErrorsCount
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
