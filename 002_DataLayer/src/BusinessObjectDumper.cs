/*
 * Builds an XML dump of one root table's records, together with every record they reference
 * through link and validated fields, and checks an incoming XML dump against the current metadata.
 * CreateDump works in three passes. AddDataTable walks the metadata graph recursively from
 * TableRef and creates the DataTables and DataRelations. FillDataSet queries the root table, and
 * AddRecordToDataSet pulls in each referenced record on demand. OwnCheckConstraints then handles
 * references whose parent row is missing. involvedBOs and involvedVLs are filled during the schema
 * pass and read during the fill pass, and RecordsInProcess stops a record from being visited
 * twice. Reference problems collect in InconsistencyReport, which can be written to the stream in
 * place of the XML. ApplyDump walks the same graph over the loaded dump and throws at the first
 * table or stored column that is missing.
 */
#define CORE

using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using FieldMeta = MetaDataDefinition.Revisions.R1.ReadOnly.IFieldMetaData;
using TableMeta = MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData;
using ValidatedFieldMeta = MetaDataDefinition.Revisions.R1.ReadOnly.IValidatedFieldMetaData;
using ValidationListMeta = MetaDataDefinition.Revisions.R1.ReadOnly.IValidationListDefinition;

namespace DataLayer
{
    /// <summary>
    /// An instance serves one root table reference, and none of its collections are cleared, so a
    /// later call on the same instance sees the metadata and records gathered by earlier calls.
    /// </summary>
    public class BusinessObjectDumper
    {

        /// <summary>
        /// Root table reference, set once in the constructor and used as the lookup key into
        /// involvedBOs in FillDataSet.
        /// </summary>
        string TableRef;
        /// <summary>
        /// Starts as ReportInsteadDump and nothing shown changes it; it selects the branch in
        /// OwnCheckConstraints and whether CreateDump writes the report instead of XML.
        /// </summary>
        ForeignDataInconsistencyMode foreignDataInconsistencyMode = ForeignDataInconsistencyMode.ReportInsteadDump;
        /// <summary>
        /// Table metadata keyed by table reference. AddDataTable uses it as its visited set, and
        /// AddRecordToDataSet looks child tables up here, so the schema pass must run before any
        /// record is added.
        /// </summary>
        Dictionary<string, TableMeta> involvedBOs = new Dictionary<string, TableMeta>();
        /// <summary>
        /// Validation list metadata keyed by validator reference; AddRecordToDataSet reads each
        /// list's TableRef from here to find the table a validated field points to.
        /// </summary>
        Dictionary<string, ValidationListMeta> involvedVLs = new Dictionary<string, ValidationListMeta>();
        /// <summary>
        /// Visited set for the verification walk, kept apart from involvedBOs so that a dump can be
        /// checked even when no schema pass has run.
        /// </summary>
        HashSet<string> AlreadyChecked = new HashSet<string>();
        List<System.Data.DataRelation> DebugRelations = new List<DataRelation>();
        /// <summary>
        /// Table name to the RecIds already started. A record is marked before its references are
        /// followed, so a reference cycle back to it stops instead of recursing forever.
        /// </summary>
        private Dictionary<string, HashSet<string>> RecordsInProcess = new Dictionary<string, HashSet<string>>();
        /// <summary>
        /// Newline-terminated lines, one per reference that could not be resolved.
        /// </summary>
        private string InconsistencyReport = "";

        public BusinessObjectDumper(string tableRef)
        {
            this.TableRef = tableRef;            
        }

        /// <summary>
        /// Picks the column type for a metadata field type. Decimal and money types become double,
        /// the timezone and offset date types are kept as strings, and any unlisted type throws,
        /// which aborts the schema pass for the whole dump.
        /// </summary>
        Type getCorrespondingDotNetType(MetaDataDefinition.DBDataType dbtype)
        {
            if (dbtype == MetaDataDefinition.DBDataType.char_type)
            {
                return typeof(string);
            }
            switch (dbtype)
            {
                case MetaDataDefinition.DBDataType.char_type:
                case MetaDataDefinition.DBDataType.date_time_min:
                case MetaDataDefinition.DBDataType.date_time_offset:
                case MetaDataDefinition.DBDataType.office_path:
                case MetaDataDefinition.DBDataType.text:
                case MetaDataDefinition.DBDataType.text_max:
                case MetaDataDefinition.DBDataType.varchar:
                case MetaDataDefinition.DBDataType.varchar_max:        
                case MetaDataDefinition.DBDataType.file_path:        
                case MetaDataDefinition.DBDataType.Uri:        
                case MetaDataDefinition.DBDataType.Datetime_with_timezone:        
                case MetaDataDefinition.DBDataType.Datetime_with_timezone_with_Github_standard:        
                case MetaDataDefinition.DBDataType.Text:
                case MetaDataDefinition.DBDataType.Password:
                    return typeof(string);                
                case MetaDataDefinition.DBDataType.decimal18:
                case MetaDataDefinition.DBDataType.Decimal:
                case MetaDataDefinition.DBDataType.Money:
                    return typeof(double);
                case MetaDataDefinition.DBDataType.flag:
                case MetaDataDefinition.DBDataType.Boolean:
                    return typeof(bool);
                case MetaDataDefinition.DBDataType.Int8:
                    return typeof(byte);
                case MetaDataDefinition.DBDataType.Int16:
                    return typeof(short);
                case MetaDataDefinition.DBDataType.Int32:
                case MetaDataDefinition.DBDataType.Integer:
                    return typeof(int);
                case MetaDataDefinition.DBDataType.Int64:
                    return typeof(Int64);
                case MetaDataDefinition.DBDataType.Date:
                    return typeof(Date);
                case MetaDataDefinition.DBDataType.date_time_min_sec:
                case MetaDataDefinition.DBDataType.date_time_sec:
                case MetaDataDefinition.DBDataType.DateTime:
                    return typeof(DateTime);
                case MetaDataDefinition.DBDataType.uniqueidentifier:
                    return typeof(Guid);
                case MetaDataDefinition.DBDataType.Blob:
                    return typeof(byte[]);
                default:
                    throw new ApplicationException(String.Format("Type {0} isn't supported for dump", dbtype));
            }
        }

        /// <summary>
        /// Fields for which this returns true get no column and no copied value; only their
        /// category and id parts, named through Link, end up in the row.
        /// </summary>
        bool IsLinkField(TableMeta tableMeta, string fieldName)
        {
            return tableMeta.IsComplexLinkField(fieldName);
        }
        
        /// <summary>
        /// True only when the field exists and its Link names all three parts: category field, id
        /// field and target table. Only such fields get a relation and have their referenced record
        /// followed.
        /// </summary>
        private static bool IsValidLinkField(TableMeta tableMeta, string fieldName)
        {
            FieldMeta fmeta;
            if (!tableMeta.Fields.TryGetValue(fieldName, out fmeta))
            {
                return false;
            }
            if (fmeta.Link == null)
            {
                return false;
            }
            if (String.IsNullOrEmpty(fmeta.Link.LinkCategoryFieldRef) ||
                String.IsNullOrEmpty(fmeta.Link.LinkIdFieldRef) ||
                String.IsNullOrEmpty(fmeta.Link.LinkTableRef))
            {
                return false;
            }
            return true;
        }
        private void AddDataTable(TableMeta tmd, System.Data.DataSet DS, ISessionContext session)
        {
            DataTable table = null;
            // This check comes before any work, and the entry is added before recursing. That is
            // what ends the recursion on cyclic or self references and keeps each table's
            // relations from being added twice.
            if (involvedBOs.ContainsKey(tmd.TableRef))
            {
                return;
            }
            involvedBOs.Add(tmd.TableRef, tmd);
            if (!DS.Tables.Contains(tmd.TableName))
            {
                table = new DataTable(tmd.TableName);
                DS.Tables.Add(table);
            }
            else
            {
                table = DS.Tables[tmd.TableName];
            }
            foreach (var fm in tmd.Fields)
            {
                if (!table.Columns.Contains(fm.Key))
                {
                    if (!IsLinkField(tmd, fm.Key) && fm.Value.Stored)
                    {
                        // The columns are exactly the stored non-link fields, the same set that
                        // CreateQueryOnTableMetaData selects, so every queried value has a column
                        // to land in.
                        var col = new DataColumn(fm.Key, getCorrespondingDotNetType(fm.Value.DataType));
                        table.Columns.Add(col);
                        // RecId becomes the primary key. The relations below use it as the parent
                        // column, and the RecId filters used to check whether a record is present
                        // also rely on it.
                        if (fm.Key == "RecId")
                        {
                            table.PrimaryKey = new DataColumn[] { col };
                        }
                    }
                }
            }
          
            foreach (var field in tmd.Fields)
            {
                // The columns of this table already exist at this point, so a self-referencing
                // link finds its own table, with RecId, when the recursive call returns at once.
                if (IsValidLinkField(tmd, field.Key))
                {
                    //Создаётся DataRelation
                    var childColumn = table.Columns[field.Value.Link.LinkIdFieldRef];

                    var childTmd = Meta.Readonly.Get<TableMeta>(field.Value.Link.LinkTableRef, session, null);
                    AddDataTable(childTmd, DS, session);
                    var aggregatedParentTable = DS.Tables[childTmd.TableName];

                    var relationName = String.Format("LinkField{0}Of{1}ToField{2}Of{3}", field.Key, tmd.TableName, field.Value.Link.LinkIdFieldRef, childTmd.TableName);
                    if (!DS.Relations.Contains(relationName))
                    {
                        // The referenced table's RecId is the parent and this table's id column is
                        // the child. The name embeds both tables and both fields, for example
                        // LinkFieldOwnerOfTasksToFieldOwnerIdOfUsers, so the Contains check
                        // catches only a true repeat.
                        var relation = new DataRelation(relationName, aggregatedParentTable.Columns["RecId"], childColumn);
                        DS.Relations.Add(relation);
                    }
                }                
            }

            // Each validated field is tied to a validation list whose table is added like a link
            // target. The child column is the field name with the suffix _Valid, which must be
            // among the stored columns created above.
            foreach (var vfField in tmd.ValidatedFields)
            {
                var vld = Meta.Readonly.Get<ValidationListMeta>(vfField.Value.ValidatorRef, session);
                if (!involvedVLs.ContainsKey(vfField.Value.ValidatorRef))
                {
                    involvedVLs.Add(vfField.Value.ValidatorRef, vld);
                }
                var childTmd = Meta.Readonly.Get<TableMeta>(vld.TableRef, session);
                AddDataTable(childTmd, DS, session);
                //Создаётся DataRelation
                var childColumn = table.Columns[vfField.Key + "_Valid"];
                var aggregatedParentTable = DS.Tables[childTmd.TableName];

                var relationName = String.Format("ValidatedField{0}Of{1}ToField{2}Of{3}", vfField.Key, tmd.TableName, "RecId", childTmd.TableName);
                if (!DS.Relations.Contains(relationName))
                {
                    var relation = new DataRelation(relationName, aggregatedParentTable.Columns["RecId"], childColumn);
                    DS.Relations.Add(relation);
                }
            }            
        }
        
        /// <summary>
        /// Builds the empty DataSet schema for the root table and everything reachable from it;
        /// throws if the root has no metadata.
        /// </summary>
        DataSet GetDataSetBasedOnTableRef(string tableRef, ISessionContext session)
        {
            TableMeta tmd = Meta.Readonly.Get<TableMeta>(tableRef, session);
            if (null == tmd)
            {
                throw new ApplicationException(String.Format("Unable to find the definition of {0} object", tableRef));
            }

            DataSet ds = new DataSet();

            AddDataTable(tmd, ds, session);
            return ds;
        }

        /// <summary>
        /// Checks a loaded dump against the metadata and recurses along the same link and
        /// validated-field paths as AddDataTable. It also refills involvedBOs and involvedVLs on
        /// the way.
        /// </summary>
        void ReadAndCheckTableMetaData(TableMeta tmd, DataSet DS, ISessionContext session)
        {
            if (!AlreadyChecked.Contains(tmd.TableRef))
            {
                AlreadyChecked.Add(tmd.TableRef);
                involvedBOs[tmd.TableRef] = tmd;
            }
            else
            {
                return;
            }
            // The DataTableCollection indexer returns null for an unknown name, so this is how a
            // table missing from the dump is detected.
            DataTable table = DS.Tables[tmd.TableName];
            if (null == table)
            {
                throw new ApplicationException(String.Format("Table {0} is absent in the dump file. Perhaps your metadata is newest than dump. Contact to your system administrator.", tmd.TableName));
            }
            // Only the stored non-link fields are required, matching what AddDataTable creates;
            // extra columns in the dump are not examined.
            foreach (var fm in tmd.Fields)
            {
                if (!IsLinkField(tmd, fm.Key) && fm.Value.Stored && table.Columns[fm.Key] == null)
                {
                    throw new ApplicationException(String.Format("Column {0} is absent in the dump's table {1}." +
                        "Perhaps your metadata is newest than dump. Contact to your system administrator", fm.Key, tmd.TableName));
                }                
            }
            foreach (var field in tmd.Fields)
            {
                if (IsValidLinkField(tmd, field.Key))
                {
                    var childTmd = Meta.Readonly.Get<TableMeta>(field.Value.Link.LinkTableRef, session);
                    ReadAndCheckTableMetaData(childTmd, DS, session);
                }
            }

            foreach (var vfField in tmd.ValidatedFields)
            {
                var vld = Meta.Readonly.Get<ValidationListMeta>(vfField.Value.ValidatorRef, session);
                if (!involvedVLs.ContainsKey(vfField.Value.ValidatorRef))
                {
                    involvedVLs.Add(vfField.Value.ValidatorRef, vld);
                }
                var childTmd = Meta.Readonly.Get<TableMeta>(vld.TableRef, session);
                ReadAndCheckTableMetaData(childTmd, DS, session);
            }
        }

        void ReadAndCheckMetaDataSetBasedOnTableRef(DataSet ds, string tableRef, ISessionContext session)
        {
            TableMeta tmd = Meta.Readonly.Get<TableMeta>(tableRef, session);
            if (null == tmd)
            {
                throw new ApplicationException(String.Format("Unable to find the definition of {0} object", tableRef));
            }
            ReadAndCheckTableMetaData(tmd, ds, session);
        }

        /// <summary>
        /// An empty or null RecId counts as present. Empty references are therefore never fetched
        /// from the database and are written as DBNull by the caller.
        /// </summary>
        bool CheckRelatedRecordExistence(DataSet ds, TableMeta tmd, string RecId)
        {
            if (String.IsNullOrEmpty(RecId))
            {
                return true;
            }
            var table = ds.Tables[tmd.TableName];
            // Single quotes are doubled for the DataTable filter syntax; for example O'Neil
            // becomes RecId = 'O''Neil'.
            var selector = String.Format("RecId = '{0}'", RecId.Replace("'", "''"));

            return table.Select(selector).Length > 0;            
        }

        /// <summary>
        /// Fetches the record with this RecId and adds only the first match, which recursively
        /// brings in that record's own references. It returns false when nothing matches. Callers
        /// reach this only with a non-empty RecId, so the query is always filtered.
        /// </summary>
        bool AddRelatedRecord(DataSet ds, TableMeta tmd, string RecId, IConnection conn)
        {
            using (Query rq = CreateQueryOnTableMetaData(tmd, RecId))
            {
                rq.Connection = conn;
                foreach (Record relatedRecord in rq)
                {
                    AddRecordToDataSet(ds, relatedRecord, tmd, conn);
                    return true;
                }
            }            
            return false;
        }

        /// <summary>
        /// Keyed by table name, not table reference, in the same way as IsRecordAlreadyProcessed.
        /// </summary>
        void RegisterProcessingRecord(TableMeta tmd, string RecId)
        {
            if (!this.RecordsInProcess.ContainsKey(tmd.TableName))
            {
                this.RecordsInProcess.Add(tmd.TableName, new HashSet<string>());
            }
            var tableRecords = this.RecordsInProcess[tmd.TableName];

            if (!tableRecords.Contains(RecId))
            {
                tableRecords.Add(RecId);
            }
        }

        bool IsRecordAlreadyProcessed(TableMeta tmd, string RecId)
        {
            return this.RecordsInProcess.ContainsKey(tmd.TableName) &&
                this.RecordsInProcess[tmd.TableName].Contains(RecId);
        }

        /// <summary>
        /// Copies one database record into its DataTable and first makes sure every record it
        /// references is in the DataSet.
        /// </summary>
        void AddRecordToDataSet(DataSet ds, Record r, TableMeta tmd, IConnection conn)
        {
            string RecId = r.tf["RecId"].GetString();
            // Trace of a cycle A to B to A: A is registered, B is fetched, and B's reference to A
            // is not yet in the table, so A is queried again. That nested call returns here,
            // AddRelatedRecord still reports success, and B keeps the value. A's row is added once
            // the recursion unwinds.
            if (IsRecordAlreadyProcessed(tmd, RecId))
            {
                return;
            }

            RegisterProcessingRecord(tmd, RecId);

            var dr = ds.Tables[tmd.TableName].NewRow();
            // Columns that are already set with their cleaned or nulled reference values, so the
            // generic copy loop at the end leaves them alone.
            HashSet<string> fieldsToNotAdd = new HashSet<string>();
            foreach (var vf in tmd.ValidatedFields)
            {
                var vld = involvedVLs[vf.Value.ValidatorRef];
                var childTmd = involvedBOs[vld.TableRef];
                var vfield = vf.Key + "_Valid";
                string vdValue = (string)r.tf[vfield];

                // The reference value is trimmed before the lookup and before it is stored, so
                // padding from the database does not cause a false miss.
                if (!String.IsNullOrEmpty(vdValue))
                {
                    vdValue = vdValue.Trim();
                }
                bool isRelatedRecordHere = CheckRelatedRecordExistence(ds, childTmd, vdValue);
                bool addRelatedRecordResult = true;
                if (!isRelatedRecordHere)
                {
                    addRelatedRecordResult = AddRelatedRecord(ds, childTmd, vdValue, conn);
                    if (!addRelatedRecordResult)
                    {
                        InconsistencyReport += String.Format("Record with RecId={0} of table {1} contains wrong reference in the column {2}", vdValue, tmd.TableName, vfield) + Environment.NewLine;
                    }
                }
                // A reference that is empty, or that no record matches, is stored as DBNull, so no
                // dangling value reaches the DataSet.
                if (String.IsNullOrEmpty(vdValue) || !addRelatedRecordResult)
                {
                    dr[vfield] = DBNull.Value;
                }
                else
                {
                    dr[vfield] = vdValue;
                }
                fieldsToNotAdd.Add(vfield);
            }
            foreach (var field in tmd.Fields)
            {
                if (IsValidLinkField(tmd, field.Key))
                {
                    //Если есть ссылка на объект, то проверить, наличие этого объекта в базе.
                    //Если его не наблюдается, то рекурсивно его добавить.
                    dr[field.Value.Link.LinkCategoryFieldRef] = r.tf[field.Value.Link.LinkCategoryFieldRef];
                    string val = (string)r.tf[field.Value.Link.LinkIdFieldRef];
                    if (!String.IsNullOrEmpty(val))
                    {
                        val = val.Trim();
                    }
                    var childTmd = involvedBOs[field.Value.Link.LinkTableRef];
                    
                    bool isRelatedRecordHere = CheckRelatedRecordExistence(ds, childTmd, val);
                    bool addRelatedRecordResult = true;
                    if (!isRelatedRecordHere)
                    {
                        addRelatedRecordResult = AddRelatedRecord(ds, childTmd, val, conn);
                        if (!addRelatedRecordResult)
                        {
                            InconsistencyReport += String.Format("Record with RecId={0} of table {1} contains wrong reference in the column {2}", val, tmd.TableName, field.Value.Link.LinkIdFieldRef ) + Environment.NewLine;
                        }
                    }
                    if( String.IsNullOrEmpty( val ) || !addRelatedRecordResult )
                    {
                        dr[field.Value.Link.LinkIdFieldRef] = DBNull.Value;
                    } else
                    { 
                        dr[field.Value.Link.LinkIdFieldRef] = val;
                    }
                    fieldsToNotAdd.Add(field.Value.Link.LinkIdFieldRef);
                }                
            }
            // All remaining stored non-link fields are copied through GetDBValue.
            foreach (var field in tmd.Fields)
            {
                if (!IsLinkField(tmd, field.Key) && field.Value.Stored)
                {
                    if (!fieldsToNotAdd.Contains(field.Key))
                    {
                        dr[field.Key] = r.tf[field.Key].GetDBValue();
                    }
                }
            }
            // A row with this RecId already in the table would break the RecId primary key, so the
            // method throws rather than add a duplicate.
            if (CheckRelatedRecordExistence(ds, tmd, RecId))
            {
                throw new System.Exception("Damn it");
            }

            ds.Tables[tmd.TableName].Rows.Add(dr);
        }

        /// <summary>
        /// The caller owns the returned query and disposes it. A null or empty RecId selects every
        /// row of the table, and any other value selects the single matching record.
        /// </summary>
        private Query CreateQueryOnTableMetaData(TableMeta tmd, string RecId)
        {
            Query qr = new Query();
            {
                qr.AddTable(new QuerySyntax.Table(tmd.TableName));
                foreach (var field in tmd.Fields)
                {
                    if (!IsLinkField(tmd, field.Key) && field.Value.Stored)
                    {
                        qr.AddField(field.Key);
                    }
                }
                if (!String.IsNullOrEmpty(RecId))
                {
                    qr.AddWhere(r => r.tf["RecId"] == RecId);
                }
                return qr;
            }
        }

        /// <summary>
        /// Reads the root metadata from involvedBOs, so GetDataSetBasedOnTableRef must run first.
        /// The one connection is shared by the root enumeration and every nested related-record
        /// query started while it is still open.
        /// </summary>
        private void FillDataSet(DataSet ds, ISessionContext session)
        {
            var tmd = involvedBOs[TableRef];
            using (var conn = new Connection(session))
            using (Query qr = CreateQueryOnTableMetaData(tmd, null))
            {
                qr.Connection = conn;
                foreach (Record r in qr)
                {
                    AddRecordToDataSet(ds, r, tmd, conn);
                }
            }
        }

        //Выполнить проверки ссылочной целостности
        private void OwnCheckConstraints(DataSet ds)
        {
            // A second pass over all relations catches any child value with no parent row that the
            // fill pass left in place. Each relation here has one column, so only index 0 is used.
            foreach (DataRelation relation in ds.Relations)
            {
                var childTable = relation.ChildTable;
                foreach (DataRow childRow in childTable.Rows)
                {
                    if (!childRow.IsNull(relation.ChildColumns[0]))
                    {
                        //Чтобы не мучаться с разными приведениями типов string.format приводит множество типов к строковому представлению по правилам текущей культуры
                        string value = childRow[relation.ChildColumns[0]].ToString();
                        var parentTable = relation.ParentTable;
                        // The filter compares the parent column with the child's text form. For
                        // example, a child value of 42 gives RecId = '42'.
                        string filter = string.Format("{0} = '{1}'", relation.ParentColumns[0].ColumnName, value.Replace("'", "''"));
                        if (0 == parentTable.Select(filter).Length)
                        {
                            // ReportInsteadDump nulls the reference and logs it, SetNull only
                            // nulls it, and ThrowException aborts with the relation name.
                            switch (foreignDataInconsistencyMode)
                            {
                                case ForeignDataInconsistencyMode.ReportInsteadDump:
                                    //В режиме отчёта о несогласованности
                                    //В строку помещается значение null для выявленной ссылки
                                    //И производится накапливание отчёта о несоответствии
                                    childRow[relation.ChildColumns[0]] = DBNull.Value;
                                    InconsistencyReport += String.Format("Record with RecId={0} of table {1} contains wrong reference in the column {2}", childRow["RecId"], childTable.TableName, relation.ChildColumns[0].ColumnName) + Environment.NewLine;
                                    break;
                                case ForeignDataInconsistencyMode.SetNull:
                                    childRow[relation.ChildColumns[0]] = DBNull.Value;
                                    break;
                                case ForeignDataInconsistencyMode.ThrowException:
                                    throw new ApplicationException(relation.RelationName);
                                default:
                                    throw new ApplicationException("Unknown ForeignDataInconsistencyMode");
                            }
                        }
                    }
                }
            }            
        }
        /// <summary>
        /// Order matters. The schema is built, the DataSet is filled with constraints off, dangling
        /// references are fixed, and then constraints are turned back on.
        /// </summary>
        public MemoryStream CreateDump(ISessionContext session)
        {
            DataSet ds = GetDataSetBasedOnTableRef(TableRef, session);
            // With constraints off, a child row may be added before the parent row it references,
            // which happens when recursion adds the parent later.
            ds.EnforceConstraints = false;
            FillDataSet(ds, session);
            OwnCheckConstraints(ds);
            // Turning constraints back on re-validates every row and throws ConstraintException on
            // any unmatched reference. This is why OwnCheckConstraints has to run first.
            ds.EnforceConstraints = true;
            MemoryStream ms = new MemoryStream();
            if (!String.IsNullOrEmpty(InconsistencyReport))
            {
                if (foreignDataInconsistencyMode == ForeignDataInconsistencyMode.ReportInsteadDump)
                {
                    //1. Если в слепке возникла ошибка о неконсистентности, то записать её вместо слепка
                    byte[] bInconsistencyReportBytes = System.Text.Encoding.Unicode.GetBytes(InconsistencyReport);
                    ms.Write(bInconsistencyReportBytes, 0, bInconsistencyReportBytes.Length);
                }
                else
                {
                    ds.WriteXml(ms);
                }
            }
            else
            {                
                ds.WriteXml(ms);
            }
            // The stream is returned with its position at the end of the written data, so a reader
            // must seek back to 0 first.
            return ms;
        }
        public void ApplyDump(MemoryStream ms_xml, ISessionContext session)
        {
            DataSet ds = new DataSet();
            // WriteXml called without a mode writes no inline schema, so ReadXml infers the tables
            // and columns from the XML elements alone.
            ds.ReadXml(ms_xml);

            // Throws ApplicationException at the first table or stored column that the dump lacks.
            ReadAndCheckMetaDataSetBasedOnTableRef(ds, TableRef, session);
        }

    }
}
