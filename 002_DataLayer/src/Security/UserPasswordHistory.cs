using System;
using static DataLayer.QuerySyntax;
using MetaDataDefinition;
using System.Collections.Generic;

namespace DataLayer.Security
{
    [Serializable]
    public class UserPasswordHistory
    {
        private bool?   _featureEnabled         = null;
        public string   _loginId; 
        public int      _historyDepth;

        // Cache TopN active (unarchived) history records in memory to reduce the number of DB interactions
        private List<string> ActivePasswordHistoryRecords = new List<string>();

        public UserPasswordHistory(string LoginID, int HistoryDepth)
        {
            _loginId = LoginID;
            _historyDepth = HistoryDepth;
        }

        public bool IsPasswordUniqueToPasswordHistory(IConnection connection, string newPassword)
        {
            // Password management policy not set to prevent reuse of PW or PW history DB not available
            if(_historyDepth <= 1 || !IsPasswordHistoryFeatureEnabled(connection))
                return true;

            // query the topN records
            using (Query query = new Query(null))
            {
                query.Connection = connection;
                query.AddTable("Bradalin_data_password_history");
                query.AddWhere((Record r) => r.tf["LoginId"] == _loginId);   // Only dealing with one user, so get rid of join
                query.AddWhere((Record r) => r.tf["IsActive"] == 1);         // Active means unarchived. Update clears unused, highest depth records
                query.Top = _historyDepth;
                query.AddOrderBy<Record>((r) => r.tf["CreatedDateTime"],   // Sort order could also be the biggest RecID
                                    OrderByDirection.Desc);                  // but order by time is preferred
                query.AddField("Password");
                query.AddField("RecId");

                // for each record, check if unique
                ActivePasswordHistoryRecords.Clear();
                foreach (Record result in query)
                {
                    ActivePasswordHistoryRecords.Add((string)result.tf["RecId"]);
                    if (PasswordField.CompareSaltedPassword((string)result.tf["Password"], newPassword))
                        return false;
                }
            }

            return true;    // No results or no match in password history
        }

        public int AddCurrentPasswordToHistory(IConnection connection, string NewHashedPassword)
        {
            if(!IsPasswordHistoryFeatureEnabled(connection))
                return 1;
            using(Insert insert = new Insert("Bradalin_data_password_history"))
            {
                string RecId    = ODB.NewGuid();
                insert.Connection   = connection;
                insert.SetValue("RecId",               RecId);
                insert.SetValue("CreatedDateTime",     DateTime.UtcNow);
                insert.SetValue("LoginId",             _loginId);
                insert.SetValue("Password",            NewHashedPassword);
                insert.SetValue("IsActive",            1);

                int retval = insert.Execute();
                if(retval == 1)
                {
                    ActivePasswordHistoryRecords.Insert(0, RecId);
                    if(ActivePasswordHistoryRecords.Count > _historyDepth)
                    {
                        ActivePasswordHistoryRecords.RemoveAt(ActivePasswordHistoryRecords.Count - 1);
                    }
                }
                return retval;
            }
        }

        public void CleanupPasswordHistory(IConnection connection)
        {
            if(!IsPasswordHistoryFeatureEnabled(connection))
                return;

            using (var updt = new Update("Bradalin_data_password_history"))
            {
                updt.Connection = connection;
                updt.SetValue("IsActive", 0);
                updt.AddWhere((r) => SQLFunctions.NotIn(r.tf["RecId"], ActivePasswordHistoryRecords));
                updt.AddWhere((r) => r.tf["LoginId"] == this._loginId);
                updt.Execute();
            }
        }

        public bool IsPasswordHistoryFeatureEnabled(IConnection connection)
        {
            if(_featureEnabled == null)
            {
                _featureEnabled = false;
                if(CachedTableQuery.TableExists(connection, "Bradalin_data_password_history"))
                    _featureEnabled = true;
            }
                return (bool)_featureEnabled;
        }
    }
}
