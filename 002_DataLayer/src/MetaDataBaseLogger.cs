using System;
using System.Linq;
using SaaS.Shared;
using MetaDataDefinition.Access;
using static DataLayer.QuerySyntax;

namespace DataLayer
{
    public class MetaDataBaseLogger
    {
        /// <summary>
        /// Is DB name, which is stored in frs_def_metarevision where WHERE frs_def_metarevision.SwitchDate=( 
		//       SELECT TOP 1 frs_def_metarevision.SwitchDate FROM frs_def_metarevision WHERE [UXDate] IS NOT NULL ORDER BY frs_def_metarevision.SwitchDate DESC) 
        /// AND  [UXDate] IS NOT NULL
        /// So it is date od switch to database
        /// </summary>
        private string m_dbRevision;

        public const string metaDBRevisionDBRevisionFieldName = "DBRevision";
        public const string OP_TYPE_INSERT = "INS";
        public const string OP_TYPE_UPDATE = "UPD";
        public const string OP_TYPE_DELETE = "DEL";

        public MetaDataBaseLogger(string userId, string sessionId, IConnection conn)
        {
            Id = ODB.NewGuid();
            UserId = userId;
            SessionId = sessionId;
            Conn = conn;
        }

        protected string Id { get; private set; }

        protected string UserId { get; private set; }

        protected string SessionId { get; private set; }

        protected string DBRevision
        {
            get
            {
                if (m_dbRevision == null)
                {
                    using (var q = new Query(null) { Connection = Conn })
                    {
                        q.AddTable((Table)"Frs_def_metarevision");
                        q.AddField(metaDBRevisionDBRevisionFieldName);

                        m_dbRevision = q.Select(r => Convert.ToString(r.tf[metaDBRevisionDBRevisionFieldName].GetValue())).FirstOrDefault();
                    }
                }

                return m_dbRevision;
            }
        }
      
        protected IConnection Conn { get; private set; }
    }
}
