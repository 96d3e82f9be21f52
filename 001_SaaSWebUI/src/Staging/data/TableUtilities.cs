/*
 * Holds the shapes used to stage metadata rows and turns data-layer records into them. Each column
 * travels as a name, a value kept as a string, a SQL type text and a nullable flag. TableUtilities
 * wraps a Record in a ChangedMetaDataRow in one of two ways. One way picks a fixed-shape class by
 * table name. The other builds a generic stagingTable by asking StagingUtilities which columns the
 * table has and what their types and nullability are, then reading each value through
 * getColumnValue. MetaDataHistory builds the same kind of column set from a dictionary rather than
 * from a Record.
 */
using DataLayer;
using MetaDataDefinition.Revisions;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using System;
using System.Collections.Generic;
using System.Web;

namespace SaaS.WebUI.Staging.data
{
    /// <summary>
    /// One column of a fixed-shape row: its name, its value as a string, a type text such as
    /// "varchar32" that joins the SQL type and its length, and whether the column takes nulls.
    /// </summary>
    public class TablesForStaging
    {
        private string dbColumnName;

        public string DbColumnName
        {
            get { return dbColumnName; }
            set { dbColumnName = value; }
        }

        private string dbColumnValue;

        public string DbColumnValue
        {
            get { return dbColumnValue; }
            set { dbColumnValue = value; }
        }

        private string dbColumnType;

        public string DbColumnType
        {
            get { return dbColumnType; }
            set { dbColumnType = value; }
        }

        private bool dbColumnNullable;

        public bool DbColumnNullable
        {
            get { return dbColumnNullable; }
            set { dbColumnNullable = value; }
        }

        /// <summary>
        /// Sets all four properties at once, which is how every fixed-shape class in this file
        /// fills its fields.
        /// </summary>
        public TablesForStaging(string columnName, string columnValue, string columnType, bool nullable)
        {
            DbColumnName = columnName;
            DbColumnValue = columnValue;
            DbColumnType = columnType;
            DbColumnNullable = nullable;
        }
    }

    /// <summary>
    /// One entry in a stagingTable's column list, with the same four properties as
    /// TablesForStaging.
    /// </summary>
    public class stagingColumn
    {
        private string dbColumnName;

        public string DbColumnName
        {
            get { return dbColumnName; }
            set { dbColumnName = value; }
        }

        private string dbColumnValue;

        public string DbColumnValue
        {
            get { return dbColumnValue; }
            set { dbColumnValue = value; }
        }

        private string dbColumnType;

        public string DbColumnType
        {
            get { return dbColumnType; }
            set { dbColumnType = value; }
        }

        private bool dbColumnNullable;

        public bool DbColumnNullable
        {
            get { return dbColumnNullable; }
            set { dbColumnNullable = value; }
        }

        /// <summary>
        /// Leaves both strings null and the nullable flag false.
        /// </summary>
        public stagingColumn() { }

        /// <summary>
        /// Sets only name and value, so DbColumnType stays null and DbColumnNullable stays false.
        /// </summary>
        public stagingColumn(string columnName, string columnValue)
        {
            DbColumnName = columnName;
            DbColumnValue = columnValue;
        }

        public stagingColumn(string columnName, string columnValue, string columnType, bool nullable)
        {
            DbColumnName = columnName;
            DbColumnValue = columnValue;
            DbColumnType = columnType;
            DbColumnNullable = nullable;
        }
    }

    /// <summary>
    /// Contains a list of all tables where the staging data is stored.  This works in conjunction with the .sql file
    /// that will map the datatypes with the proper columns.  Anything to do with this file is global.
    /// e.g. if a new column needs to be added, add it *here* and *alter the .sql file accordingly
    /// </summary>
    public class stagingTable
    {
        private string tableName;

        public string TableName
        {
            get { return tableName; }
            set { tableName = value; }
        }

        /// <summary>
        /// Null when the parameterless constructor is used, so adding to StagingColumns on such an
        /// instance throws a NullReferenceException until a list is assigned.
        /// </summary>
        private List<stagingColumn> stagingColumns;

        public List<stagingColumn> StagingColumns
        {
            get { return stagingColumns; }
            set { stagingColumns = value; }
        }

        public stagingTable() { }
        
        /// <summary>
        /// Starts with an empty list, which convertRecordToStagingTableObject needs because it
        /// calls Add on StagingColumns straight away.
        /// </summary>
        public stagingTable(string dBTableName)
        {
            tableName = dBTableName;
            stagingColumns = new List<stagingColumn>();
        }

        /// <summary>
        /// Keeps the caller's list reference, so later changes the caller makes to that list also
        /// show up in this table.
        /// </summary>
        public stagingTable(string dBTableName, List<stagingColumn> dBcolumns)
        {
            tableName = dBTableName;
            stagingColumns = dBcolumns;
        }
    }

    /// <summary>
    /// Only the static conversion methods do any work; the instance constructor sets nothing.
    /// </summary>
    public class TableUtilities
    {
        public TableUtilities()
        {
        }

        /// <summary>
        /// This is the method that acts as a switch to call the appropriate object type conversion method asked.
        /// </summary>
        internal static ChangedMetaDataRow convertRecordToTableObject(string tableName, Record record)
        {
            ChangedMetaDataRow convertedRow = new ChangedMetaDataRow();

            convertedRow.TableName = tableName;
            // Every row built here gets the same version text whatever the table, and
            // RowOperationType is left null by this method.
            convertedRow.TableVersion = "version 1.0";

            // The match is exact and case-sensitive: "frs_def_rules" would fall to default and
            // give a row with TableName set but TableObject null, so callers must check
            // TableObject.
            switch (tableName)
            {
                case "Frs_def_rules":
                    convertedRow.TableObject = new FrsDefRules(record);
                    break;
                case "Frs_def_tables":
                    convertedRow.TableObject = new FrsDefTables(record);
                    break;
                default:
                    convertedRow.TableObject = null;
                    break;
            }

            return convertedRow;
        }

        /// <summary>
        /// Builds a generic row for any table that StagingUtilities reports as implemented, with
        /// one stagingColumn per name from columnNamesToAdd, in that order. For example, two listed
        /// columns give StagingColumns with two entries, each holding its value as a string, and
        /// RowOperationType set to the passed operationType.
        /// </summary>
        internal static ChangedMetaDataRow convertRecordToStagingTableObject(string tableName, Record record, string operationType)
        {
            ChangedMetaDataRow convertedRow = new ChangedMetaDataRow();
            convertedRow.TableName = tableName;
            convertedRow.TableVersion = "version 1.0";
            // Declared outside the loop and reassigned for each column, so no value carries over
            // from the column before.
            string actualColumnName = string.Empty;

            // Any exception from StagingUtilities or from reading the record is passed on to the
            // caller, so a partly filled row is never returned.
            try
            {
                // For a table that is not implemented, TableObject is null and RowOperationType
                // stays null; only the implemented branch sets the operation type.
                if (StagingUtilities.checkIfTableImplemented(tableName))
                {
                    List<string> columnNames = StagingUtilities.columnNamesToAdd(tableName);
                    stagingTable tableObject = new stagingTable(tableName);

                    foreach (string columnName in columnNames)
                    {
                        //fetch out the type of the column
                        string columnType = StagingUtilities.getColumnType(tableName, columnName);

                        //fetch out the isNullable property
                        bool isNullable = StagingUtilities.getColumnIsNullable(tableName, columnName);

                        // History-table records are read under prefixed keys, so column "RecId" is
                        // looked up as "stagingHistoryTable.RecId". The stored stagingColumn still
                        // gets the unprefixed name. The comparison is case-sensitive.
                        if (tableName.Equals("Frs_ops_staging_history"))
                        {
                            actualColumnName = "stagingHistoryTable." + columnName;
                        }
                        else
                        {
                            actualColumnName = columnName;
                        }

                        // Passes the raw type from StagingUtilities; getColumnValue normalizes it
                        // before choosing how to read the value.
                        string columnValue = getColumnValue(tableName, actualColumnName, columnType, record);

                        // Uses columnName, not actualColumnName, so the staged column name never
                        // carries the history-table prefix.
                        stagingColumn colEntry = new stagingColumn(columnName, columnValue, columnType, isNullable);

                        tableObject.StagingColumns.Add(colEntry);

                    }

                    convertedRow.TableObject = tableObject;
                    convertedRow.RowOperationType = operationType;
                }
                else
                {
                    convertedRow.TableObject = null;
                }
            }
            catch (Exception ex)
            {
                string x = ex.Message;
                throw ex;

            }
            return convertedRow;
        }

        /// <summary>
        /// Turns one record field into a string according to the column's normalized type. varchar
        /// is read with a direct string cast. bit, datetime, int and uniqueidentifier go through
        /// GetString, so their text form depends on that method. Any other normalized type returns
        /// the literal "not implemented" without reading the record, and that text becomes the
        /// column value.
        /// </summary>
        private static string getColumnValue(string tableName, string columnName, string columnType, Record record)
        {
            string convertedColumnType = StagingUtilities.convertTextTypesToVarchar(columnType);

            switch (convertedColumnType)
            {
                case "varchar":
                    return (string)record.tf[columnName];

                case "bit":
                    return record.tf[columnName].GetString();

                case "datetime":
                    return record.tf[columnName].GetString();

                case "int":
                    return record.tf[columnName].GetString();

                case "uniqueidentifier":
                    return record.tf[columnName].GetString();

                default:
                    return "not implemented";

            }

        }

    }

    /// <summary>
    /// Wrapper passed on for one changed row. TableObject is typed object and may hold FrsDefRules,
    /// FrsDefTables, stagingTable or null, so consumers must check its runtime type.
    /// </summary>
    public class ChangedMetaDataRow
    {
        private string tableName;

        public string TableName
        {
            get { return tableName; }
            set { tableName = value; }
        }

        private string tableVersion;

        public string TableVersion
        {
            get { return tableVersion; }
            set { tableVersion = value; }
        }

        private object tableObject;

        public object TableObject
        {
            get { return tableObject; }
            set { tableObject = value; }
        }

        private string rowOperationType;
        
        public string RowOperationType
        {
            get { return rowOperationType; }
            set { rowOperationType = value; }
        }

        /// <summary>
        /// Leaves every property null; both conversion methods start from this constructor and set
        /// TableName and TableVersion themselves.
        /// </summary>
        public ChangedMetaDataRow() { }

        /// <summary>
        /// Unlike the parameterless constructor, this one sets TableVersion and RowOperationType to
        /// empty strings rather than leaving them null.
        /// </summary>
        public ChangedMetaDataRow(string nameOfTable, object objectRecord)
        {
            tableName = nameOfTable;
            tableObject = objectRecord;
            tableVersion = string.Empty;
            rowOperationType = string.Empty;
        }
    }

    /// <summary>
    /// One history record as ten TablesForStaging columns, with types and nullability fixed in the
    /// constructor below.
    /// </summary>
    public class MetaDataHistory
    {
        private TablesForStaging recId;
        public TablesForStaging RecId
        {
            get { return recId; }
            set { recId = value; }
        }

        private TablesForStaging userId;
        public TablesForStaging UserId
        {
            get { return userId; }
            set { userId = value; }
        }

        private TablesForStaging sessionId;
        public TablesForStaging SessionId
        {
            get { return sessionId; }
            set { sessionId = value; }
        }

        private TablesForStaging dBRevision;
        public TablesForStaging DBRevision
        {
            get { return dBRevision; }
            set { dBRevision = value; }
        }

        private TablesForStaging objectType;
        public TablesForStaging ObjectType
        {
            get { return objectType; }
            set { objectType = value; }
        }

        private TablesForStaging operationDateTime;
        public TablesForStaging OperationDateTime
        {
            get { return operationDateTime; }
            set { operationDateTime = value; }
        }

        private TablesForStaging operationType;
        public TablesForStaging OperationType
        {
            get { return operationType; }
            set { operationType = value; }
        }

        private TablesForStaging entityName;
        public TablesForStaging EntityName
        {
            get { return entityName; }
            set { entityName = value; }
        }

        private TablesForStaging oldDefinition;
        public TablesForStaging OldDefinition
        {
            get { return oldDefinition; }
            set { oldDefinition = value; }
        }

        private TablesForStaging newDefinition;
        public TablesForStaging NewDefinition
        {
            get { return newDefinition; }
            set { newDefinition = value; }
        }

        public MetaDataHistory() { }
        
        /// <summary>
        /// Indexes the dictionary by ten exact keys, so a dictionary missing any of them throws
        /// KeyNotFoundException. Values are stored as given. Only OldDefinition and NewDefinition
        /// are marked nullable.
        /// </summary>
        public MetaDataHistory(Dictionary<string, string> columnValues)
        {
            recId = new TablesForStaging("RecId", columnValues["RecId"], "varchar32", false);
            userId = new TablesForStaging("UserId", columnValues["UserId"], "varchar32", false);
            sessionId = new TablesForStaging("SessionId", columnValues["SessionId"], "varchar32", false);
            dBRevision = new TablesForStaging("DBRevision", columnValues["DBRevision"], "varchar20", false);
            objectType = new TablesForStaging("ObjectType", columnValues["ObjectType"], "varchar32", false);
            operationDateTime = new TablesForStaging("OperationDateTime", columnValues["OperationDateTime"], "datetime", false);
            operationType = new TablesForStaging("OperationType", columnValues["OperationType"], "char3", false);
            entityName = new TablesForStaging("EntityName", columnValues["EntityName"], "varchar255", false);
            oldDefinition = new TablesForStaging("OldDefinition", columnValues["OldDefinition"], "ntext", true);
            newDefinition = new TablesForStaging("NewDefinition", columnValues["NewDefinition"], "ntext", true);
        }
    }

    /// <summary>
    /// Fixed-shape row for the "Frs_def_rules" case of convertRecordToTableObject, with seven
    /// columns.
    /// </summary>
    public class FrsDefRules
    {
        private TablesForStaging tableRef;
        public TablesForStaging TableRef
        {
            get { return tableRef; }
            set { tableRef = value; }
        }

        private TablesForStaging definitionKind;
        public TablesForStaging DefinitionKind
        {
            get { return definitionKind; }
            set { definitionKind = value; }
        }

        private TablesForStaging definition;
        public TablesForStaging Definition
        {
            get { return definition; }
            set { definition = value; }
        }

        private TablesForStaging lastModified;
        public TablesForStaging LastModified
        {
            get { return lastModified; }
            set { lastModified = value; }
        }

        private TablesForStaging modifiedBy;
        public TablesForStaging ModifiedBy
        {
            get { return modifiedBy; }
            set { modifiedBy = value; }
        }

        private TablesForStaging revision;
        public TablesForStaging Revision
        {
            get { return revision; }
            set { revision = value; }
        }

        private TablesForStaging mergedFrom;
        public TablesForStaging MergedFrom
        {
            get { return mergedFrom; }
            set { mergedFrom = value; }
        }

        public FrsDefRules() { }

        /// <summary>
        /// Reads each field from currentRecord.tf under its column name. Text columns use a string
        /// cast and LastModified uses GetString. Types and nullability are fixed here, and TableRef
        /// is the only non-nullable column.
        /// </summary>
        public FrsDefRules(Record currentRecord)
        {
            tableRef = new TablesForStaging("TableRef", (string)currentRecord.tf["TableRef"], "nvarchar255", false);
            definitionKind = new TablesForStaging("DefinitionKind", (string)currentRecord.tf["DefinitionKind"], "varchar10", true);
            definition = new TablesForStaging("Definition", (string)currentRecord.tf["Definition"], "ntext", true);
            lastModified = new TablesForStaging("LastModified", currentRecord.tf["LastModified"].GetString(), "datetime", true);
            modifiedBy = new TablesForStaging("ModifiedBy", (string)currentRecord.tf["ModifiedBy"], "nvarchar200", true);
            revision = new TablesForStaging("Revision", (string)currentRecord.tf["Revision"], "varchar40", true);
            mergedFrom = new TablesForStaging("MergedFrom", (string)currentRecord.tf["MergedFrom"], "varchar255", true);
        }
    }

    /// <summary>
    /// Fixed-shape row for the "Frs_def_tables" case of convertRecordToTableObject, with eleven
    /// columns.
    /// </summary>
    public class FrsDefTables
    {
        private TablesForStaging designerName;
        public TablesForStaging DesignerName
        {
            get { return designerName; }
            set { designerName = value; }
        }

        private TablesForStaging tableName;
        public TablesForStaging TableName
        {
            get { return tableName; }
            set { tableName = value; }
        }

        private TablesForStaging tableRef;
        public TablesForStaging TableRef
        {
            get { return tableRef; }
            set { tableRef = value; }
        }

        private TablesForStaging displayName;
        public TablesForStaging DisplayName
        {
            get { return displayName; }
            set { displayName = value; }
        }

        /// <summary>
        /// Backs the IsSystem property; the column itself is stored under the lowercase name
        /// "isSystem".
        /// </summary>
        private TablesForStaging privateIsSystem;
        public TablesForStaging IsSystem
        {
            get { return privateIsSystem; }
            set { privateIsSystem = value; }
        }

        private TablesForStaging definitionKind;
        public TablesForStaging DefinitionKind
        {
            get { return definitionKind; }
            set { definitionKind = value; }
        }

        private TablesForStaging definition;
        public TablesForStaging Definition
        {
            get { return definition; }
            set { definition = value; }
        }

        private TablesForStaging lastModified;
        public TablesForStaging LastModified
        {
            get { return lastModified; }
            set { lastModified = value; }
        }

        private TablesForStaging modifiedBy;
        public TablesForStaging ModifiedBy
        {
            get { return modifiedBy; }
            set { modifiedBy = value; }
        }

        private TablesForStaging revision;
        public TablesForStaging Revision
        {
            get { return revision; }
            set { revision = value; }
        }

        private TablesForStaging mergedFrom;
        public TablesForStaging MergedFrom
        {
            get { return mergedFrom; }
            set { mergedFrom = value; }
        }

        public FrsDefTables() { }

        /// <summary>
        /// DesignerName, TableName, TableRef and DisplayName are the four non-nullable columns.
        /// isSystem is read with GetString and its key and stored name both begin in lowercase.
        /// TableRef and ModifiedBy carry different type texts here than in FrsDefRules: nvarchar100
        /// against nvarchar255, and varchar255 against nvarchar200.
        /// </summary>
        public FrsDefTables(Record currentRecord)
        {
            designerName = new TablesForStaging("DesignerName", (string)currentRecord.tf["DesignerName"], "nvarchar100", false);
            tableName = new TablesForStaging("TableName", (string)currentRecord.tf["TableName"], "varchar255", false);
            tableRef = new TablesForStaging("TableRef", (string)currentRecord.tf["TableRef"], "nvarchar100", false);
            displayName = new TablesForStaging("DisplayName", (string)currentRecord.tf["DisplayName"], "nvarchar100", false);
            privateIsSystem = new TablesForStaging("isSystem", currentRecord.tf["isSystem"].GetString(), "bit", true);
            definitionKind = new TablesForStaging("DefinitionKind", (string)currentRecord.tf["DefinitionKind"], "varchar10", true);
            definition = new TablesForStaging("Definition", (string)currentRecord.tf["Definition"], "ntext", true);
            lastModified = new TablesForStaging("LastModified", currentRecord.tf["LastModified"].GetString(), "datetime", true);
            modifiedBy = new TablesForStaging("ModifiedBy", (string)currentRecord.tf["ModifiedBy"], "varchar255", true);
            revision = new TablesForStaging("Revision", (string)currentRecord.tf["Revision"], "varchar40", true);
            mergedFrom = new TablesForStaging("MergedFrom", (string)currentRecord.tf["MergedFrom"], "varchar255", true);
        }
    }
}
