/*
 * Paged catalog result that implements IPagingQueryResponse over in-memory lists of records and
 * field descriptions. Only the properties marked DataMember take part in data contract
 * serialization, so records and field lists are not carried by it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.Serialization;
using DataLayer;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace SaaS.LM
{
	[DataContract]
	public class CatalogPagingQueryResult : IPagingQueryResponse
	{
		[DataMember]
		public bool IsSuccess { get; set; }
		[DataMember]
		public string Error { get; set; }
		[DataMember]
		public long StartRow { get; set; }
		[DataMember]
		public long TotalRows { get; set; }
		[DataMember]
		public long TotalRowsForDisplay { get; set; }
		[DataMember]
		public long RequestedRows { get; set; }

		public List<Record> Records { get; set; } = new List<Record>();
		public List<string> FieldNames { get; set; } = new List<string>();
		public List<IFieldMetaData> FieldDefs { get; set; } = new List<IFieldMetaData>();
		public List<Type> FieldTypes { get; set; } = new List<Type>();

		/// <summary>
		/// Counts the records held in this page, which can differ from TotalRows.
		/// </summary>
		public long NumberRows
		{
			get { return Records.Count; }
		}

		public int GetFieldCount()
		{
			return FieldNames.Count;
		}

		public string GetQueryFieldName(int i)
		{
			return FieldNames[i];
		}

		/// <summary>
		/// Indexes past the lists give null here and string in GetFieldType: with two field types,
		/// GetFieldType(5) returns string, while GetQueryFieldName(5) throws.
		/// </summary>
		public IFieldMetaData GetFieldDef(int i)
		{
			return i < FieldDefs.Count ? FieldDefs[i] : null;
		}

		public Type GetFieldType(int i)
		{
			return i < FieldTypes.Count ? FieldTypes[i] : typeof(string);
		}

		public bool IsValueSubstituted(QueryField queryField)
		{
			return false;
		}

		public IEnumerator<Record> GetEnumerator()
		{
			return Records.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}
}
