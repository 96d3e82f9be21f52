/*
 * Records changes to a role's display name in the role history table. The constructor immediately
 * reads the role's current display name from the role definition table. It must therefore run
 * before the new name is saved, or the new name would be recorded as the old one. LogInsert,
 * LogUpdate and LogDelete each write one row with the operation code and the old and new names.
 * They use the Id, user and session held by the base logger.
 */
using System;
using DataLayer;

namespace DataLayer
{
    public class RoleChangeLogger : MetaDataBaseLogger
    {
        private String m_roleId;
        private String m_oldDisplayName;
        private String m_newDisplayName;

        public RoleChangeLogger(String userId, String sessionId, String roleId, String newDisplayName, IConnection conn)
            : base(userId, sessionId, conn)
        {
            this.m_roleId = roleId;
            this.m_newDisplayName = newDisplayName;
            ExtractOldDisplayName();
        }

        public void LogInsert()
        {
            InsertChangeInDB(OP_TYPE_INSERT);
        }

        public void LogUpdate()
        {
            InsertChangeInDB(OP_TYPE_UPDATE);
        }

        public void LogDelete()
        {
            InsertChangeInDB(OP_TYPE_DELETE);
        }

        /// <summary>
        /// Takes the first matching record and stops. The old name stays null when no role matches
        /// the id.
        /// </summary>
        private void ExtractOldDisplayName()
        {
            using (Query query = new Query())
            {
                query.Connection = this.Conn;
                query.AddTable("Bradalin_def_role");
                query.AddField("DisplayName");
                query.AddWhere(m => m.tf["RoleID"] == m_roleId);
                foreach (Record record in query )
                {
                    m_oldDisplayName = record.tf["DisplayName"].GetString();
                    break;
                }
            }
        }

        /// <summary>
        /// Unlike the metadata history insert, this one has no smoke-test check and stamps local
        /// time from DateTime.Now rather than UTC.
        /// </summary>
        private void InsertChangeInDB(String operationType)
        {
            using (Insert insert = new Insert("Bradalin_ops_role_history"))
            {
                insert.Connection = this.Conn;
                insert.Values.Add("Id", this.Id);
                insert.Values.Add("UserId", this.UserId);
                insert.Values.Add("SessionId", this.SessionId);
                insert.Values.Add("RoleId", m_roleId);
                insert.Values.Add("OperationDateTime", DateTime.Now);
                insert.Values.Add("OperationType", operationType);
                insert.Values.Add("OldDisplayName", m_oldDisplayName);
                insert.Values.Add("NewDisplayName", m_newDisplayName);
                insert.Execute();
            }
        }
    }
}
