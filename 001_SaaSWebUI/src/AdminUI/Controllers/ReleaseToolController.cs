/*
 * Assigns transaction sets to release packages or projects by name. Each public method first
 * resolves names to record ids with GetRecordIdFromName and throws a plain Exception when a
 * required record is missing. Three of them then hand off to AssignRelatedTransactionSetsToTarget,
 * passing a source id with its table and link field and a target RecId with its table and field.
 * AssignTxSetsFromProjectToProject instead creates a new project through the integration service,
 * links an imported package's transaction sets to it with direct SQL updates, and then resets the
 * tenant cache.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Web.Http;
using DataLayer;
using SaaS.WebUI.Services;

namespace SaaS.WebUI.AdminUI.Controllers
{
    public partial class ReleaseToolController
    {
        public void AssignTxSetsFromProjectToPackage(string projectId, string packageName, ISessionContext sessionContext)
        {
            // The package name must resolve to a RecId before anything is assigned. Otherwise the
            // method throws.
            string recId = GetRecordIdFromName(packageName, "Bradalin_ops_package", sessionContext);
            if(!string.IsNullOrEmpty(recId))
            {
                AssignRelatedTransactionSetsToTarget(projectId, "Bradalin_ops_project", "Parent",
                    recId, "Bradalin_ops_package", "Package", sessionContext);
            } else {
                throw new Exception("Package '" + packageName +"' was not found");
            }
        }

        /// <summary>
        /// Requires both names to be non-empty, the project name to be unused, and the imported
        /// package to exist; each failed check throws a different message.
        /// </summary>
        public void AssignTxSetsFromProjectToProject(string packageName, string projectName, ISessionContext sessionContext)
        {
            string UnoObjectNameFilter = "dallelix_ImportPackageName";
            if (!string.IsNullOrEmpty(projectName) && !string.IsNullOrEmpty(packageName))
            {

                string projectRecId = GetRecordIdFromName(projectName, "Bradalin_ops_project", sessionContext);
                // Only the text before " <-> " is looked up as an import package name. For
                // example, "A <-> B" looks up "A", and a name without the separator is looked up
                // whole. The full string is still what the SQL updates compare against
                // dallelix_PackageNCreatedDate.
                string[] splitString = packageName.Split(new string[] { " <-> " }, StringSplitOptions.None);
                string PackageNameRecId = GetRecordIdFromName(splitString[0] , UnoObjectNameFilter, sessionContext);

                // An existing RecId means a project with this name already exists, which is
                // rejected as a duplicate.
                if (string.IsNullOrEmpty(projectRecId))
                {
                    if (!string.IsNullOrEmpty(PackageNameRecId))
                    {
                        // The project must be created first, because the second SQL update looks
                        // up its RecId by name. Without it, ProjectLink_RecId would be set from an
                        // empty subquery.
                        Createproject(projectName, "Bradalin_ops_project", sessionContext);
                        AssignRelatedprojectTransactionSetToTargetproject(packageName, projectName, sessionContext);
                        SaaS.WebUI.Services.AdminAPI apiService = new SaaS.WebUI.Services.AdminAPI();
                        // The cache is reset because the SQL updates above write to the tables
                        // directly.
                        apiService.ResetCache("Tenant");
                    } else {
                        throw new Exception("Prjoect '" + packageName + "' is not found");
                    }
                }
                else 
                {
                    throw new Exception("Prjoect '" + projectName + "'is duplicate need to enter the different name of project ");
                }
            }
            else
            {
                throw new Exception("Either Package Name or project Name is returning null or has no value");
            }
        }


        public void AssignTxSetsFromTxDetailToPackage(string txDetailId, string packageName, ISessionContext sessionContext)
        {
            string recId = GetRecordIdFromName(packageName, "Bradalin_ops_package", sessionContext);
            if (!string.IsNullOrEmpty(recId))
            {
                // The source is a change log row linked through its Package field, and the target
                // is a package linked through Package.
                AssignRelatedTransactionSetsToTarget(txDetailId, "Bradalin_ops_change_log", "Package",
                    recId, "Bradalin_ops_package", "Package", sessionContext);
            }
            else
            {
                throw new Exception("Package '" + packageName + "' was not found");
            }
        }


        public void AssignTxSetsFromTxDetailToProject(string txDetailId, string projectName, ISessionContext sessionContext)
        {
            string recId = GetRecordIdFromName(projectName, "Bradalin_ops_project", sessionContext);
            if (!string.IsNullOrEmpty(recId))
            {
                // Same source as the package variant, but the target is a project linked through
                // its Parent field.
                AssignRelatedTransactionSetsToTarget(txDetailId, "Bradalin_ops_change_log", "Package",
                    recId, "Bradalin_ops_project", "Parent", sessionContext);
            }
            else
            {
                throw new Exception("Project '" + projectName + "' was not found");
            }
        }

        /// <summary>
        /// Builds a create command for the table named by tableName plus "#". Every value is turned
        /// into a string with ToString, so IsOpen is sent as "1" and the DateTime.Now values are
        /// formatted in the current culture.
        /// </summary>
        private void Createproject(string projectName, string tableName, ISessionContext sessionContext)
        {
            var ObjectCommandData = new DataLayer.ObjectCommandData();
            ObjectCommandData.ObjectType = string.Format(tableName + "#");
            SaaS.WebUI.Services.OBTATECIntegration _integrationsvc = new SaaS.WebUI.Services.OBTATECIntegration();
            List<DataLayer.ObjectCommandDataFieldValue> fldValList = new List<DataLayer.ObjectCommandDataFieldValue>();
            Dictionary<string, object> fieldNameValue = new Dictionary<string, object>();
            fieldNameValue.Add("Name", projectName);
            fieldNameValue.Add("IsOpen", 1);
            fieldNameValue.Add("Description", projectName);
            fieldNameValue.Add("CreatedBy", sessionContext.LoginID());
            fieldNameValue.Add("CreatedDateTime", DateTime.Now);
            fieldNameValue.Add("LastModBy", sessionContext.LoginID());
            fieldNameValue.Add("LastModDateTime", DateTime.Now);
            foreach (string fieldName in fieldNameValue.Keys)
            {
                fldValList.Add(new DataLayer.ObjectCommandDataFieldValue() 
                                            { Name = fieldName, 
                                              Value = fieldNameValue[fieldName].ToString() });
            }

            ObjectCommandData.Fields = fldValList;
            // The record is created through the integration service with the session key and
            // application id, not through a Connection.
            _integrationsvc.CreateObject(sessionContext.SessionKey(), sessionContext.ApplicationID(), ObjectCommandData);
        }
        private void AssignRelatedprojectTransactionSetToTargetproject(string packageName, string projectName, ISessionContext sessionContext)
        {
            // The three updates run in order on one connection. Each statement is executed on its
            // own.
            try
            {
                using (Connection connection = new Connection(sessionContext))
                {
                    DbCommand dbCommand1 = connection.CreateCommand();
                    // Flags change log rows for publishing when their TxLink_RecId points at txid
                    // rows whose patch belongs to the import package matched by packageName. That
                    // package is matched both by its Name and by its RecId.
                    dbCommand1.CommandText = @"UPDATE dbo.Bradalin_ops_change_log SET topublish = 1 " +
                 "WHERE TxLink_RecId IN (SELECT RecId FROM dbo.Bradalin_ops_change_log_txid WHERE nrn_PackageName IN(SELECT PatchName FROM dbo.Bradalin_ops_patch_log WHERE PackageName IN (SELECT Name FROM dbo.dallelix_ImportPackageName WHERE dallelix_PackageNCreatedDate = @packageName) AND PackageID IN(SELECT RecId FROM dbo.dallelix_ImportPackageName WHERE dallelix_PackageNCreatedDate = @packageName)))";
                    AddParameter(dbCommand1, "@packageName", packageName);
                    dbCommand1.ExecuteNonQuery();

                    DbCommand dbCommand2 = connection.CreateCommand();
                    // Links the same txid rows to the project by looking up the project's RecId
                    // from its name.
                    dbCommand2.CommandText = @"UPDATE dbo.Bradalin_ops_change_log_txid SET ProjectLink_RecId = (SELECT RecId FROM dbo.Bradalin_ops_project WHERE name = @projectName) WHERE nrn_PackageName IN (SELECT PatchName FROM dbo.Bradalin_ops_patch_log WHERE PackageName IN (SELECT Name FROM dbo.dallelix_ImportPackageName WHERE dallelix_PackageNCreatedDate = @packageName) AND PackageID IN(SELECT RecId FROM dbo.dallelix_ImportPackageName WHERE dallelix_PackageNCreatedDate = @packageName))";
                    AddParameter(dbCommand2, "@projectName", projectName);
                    AddParameter(dbCommand2, "@packageName", packageName);
                    dbCommand2.ExecuteNonQuery();

                    DbCommand dbCommand3 = connection.CreateCommand();
                    // Marks the same txid rows as coming from AdminUI.
                    dbCommand3.CommandText = @"UPDATE dbo.Bradalin_ops_change_log_txid SET Source = 'AdminUI' WHERE nrn_PackageName IN (SELECT PatchName FROM dbo.Bradalin_ops_patch_log WHERE PackageName IN (SELECT Name FROM dbo.dallelix_ImportPackageName WHERE dallelix_PackageNCreatedDate = @packageName) AND PackageID IN(SELECT RecId FROM dbo.dallelix_ImportPackageName WHERE dallelix_PackageNCreatedDate = @packageName))";
                    AddParameter(dbCommand3, "@packageName", packageName);
                    dbCommand3.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                // Any failure is rethrown as a plain Exception whose message contains the full
                // text of the inner exception.
                throw new Exception("Error occur during sql operation while assigning transaction to project Exception is : " + ex);
            }
        }

        private static void AddParameter(DbCommand command, string name, string value)
        {
            DbParameter parameter = command.CreateParameter();
            parameter.ParameterName = name;
            // A null value is sent as DBNull, so the parameter becomes SQL NULL instead of being
            // left without a value.
            parameter.Value = (object)value ?? DBNull.Value;
            command.Parameters.Add(parameter);
        }
    }
}
