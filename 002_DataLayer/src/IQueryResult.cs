/*
 * An enumerable set of Record rows whose columns are looked up by integer index, plus a check for
 * substituted values.
 */
using System;
using System.Collections.Generic;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace DataLayer
{
	public interface IQueryResult : IEnumerable<Record>
	{
		int GetFieldCount();

		String GetQueryFieldName(int i);

		IFieldMetaData GetFieldDef(int i);

		Type GetFieldType(int i);

		Boolean IsValueSubstituted(QueryField queryField);
	}
}
