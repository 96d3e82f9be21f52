/*
 * Provides an in-memory paging query response made of sample records. The records are produced at
 * construction by asking the query for a record sample through a FakeDataReader. Every row-count
 * property reports the size of that list and the start row is always 0, so the whole sample forms
 * a single page. Sort state comes from the grid metadata's default sort field and direction, and
 * field definitions come from the first record. Enumeration walks the same list, so every pass
 * returns the same records.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using DataLayer;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using static DataLayer.QuerySyntax;
using Field = DataLayer.QuerySyntax.Field;

namespace SaaS.WebUI.ThumbnailGenerator
{
    public class FakeGridDataProvider: IPagingQueryResponse
    {
        int _recordCount;
        IGridMetaData _metadata;
        ObjectQuery _query;
        FakeDataReader _reader;
        ISessionContext _SessionContext;
        List<Record> records = new List<Record>();
        private List<Field> m_gridQueryFields = new List<Field>();
      
        public FakeGridDataProvider(ISessionContext ctx, int recordCount, IGridMetaData metadata, ObjectQuery query)
        {
            _recordCount = recordCount;
            _metadata = metadata;
            _query = query;
            _SessionContext = ctx;
            // Field positions used by GetFieldDef and GetTableDef index into this list.
            m_gridQueryFields = _query.GetQueryFields();

            // The reader must exist before the loop because CreateRecord passes it to the query. A
            // count of zero or less leaves the list empty.
            _reader = new FakeDataReader(_SessionContext, this, _recordCount);
            for (int i = 0; i < _recordCount; i++)
            {
                Record record = CreateRecord();
                records.Add(record);
            }
        }

        private object GenerateFieldValue(QueryField qf)
        {
            return null;
        }

        private Record CreateRecord()
        {
            return _query.GetRecordSample(_reader);
        }
        #region IPagingQueryResponse Members

        public long StartRow
        {
            get { return 0; }
        }

        public long NumberRows
        {
            get { return records.Count; }
        }

        public long TotalRows
        {
            get { return records.Count; }
        }

        public long TotalRowsForDisplay
        {
            get { return records.Count; }
        }

        public long RequestedRows
        {
            get { return records.Count; }
        }

        #endregion

        #region IQueryResult Members

        public int GetFieldCount()
        {
            throw new System.Exception("The method or operation is not implemented.");
        }

        public IFieldMetaData GetFieldDef(int i)
        {
            var item = m_gridQueryFields[i];

            //assume that there is a record in the list
            return this.records[0].GetFieldDef(i);
        }

        public bool IsSortedField(IFieldMetaData fmd, ITableMetaData tmd)
        {
            // A field counts as sorted only when both its name matches the default sort field and
            // its table matches the grid's table.
            return fmd.FieldName == _metadata.DefaultSortField && tmd.TableRef == _metadata.TableRef;
        }

        public bool IsSortAscending()
        {
            // Any value other than the exact "DESC", including null or "desc", counts as
            // ascending.
            return _metadata.DefaultSortDir != "DESC";
        }

        /// <summary>
        /// Expression fields are checked first, so a result name that matches one returns null even
        /// if a table field shares that name. Otherwise the first table with a matching field wins,
        /// and null is returned when nothing matches.
        /// </summary>
        public ITableMetaData GetTableDef(int i)
        {
            string resultName = m_gridQueryFields[i].ResultName;
            foreach (ExpressionField ef in _query.ExpressionFields)
            {
                if (ef.GetQueryName() == resultName)
                    return null;
            }
            foreach (ObjectTable t in _query.Tables)
			{
                foreach (ObjectField f in t.Fields.Values)
                {
                    if (f.GetQueryName() == resultName)
                        return t.Table;
                }
            }

            return null;
        }

        public Type GetFieldType(int i)
        {
            return null;
        }

        public string GetQueryFieldName(int i)
        {
            throw new System.Exception("The method or operation is not implemented.");
        }

        public bool IsValueSubstituted(QueryField queryField)
        {
            return false;
        }

        #endregion

        #region IEnumerable<Record> Members

        public IEnumerator<Record> GetEnumerator()
        {
            return records.GetEnumerator();
        }

        #endregion

        #region IEnumerable Members

        IEnumerator IEnumerable.GetEnumerator()
        {
            return records.GetEnumerator();
        }


        #endregion

    }
}
