/*
 * Represents a query result with no columns and no rows. The field count is 0, and every per-field
 * lookup returns null or false for any index without range checks. Enumeration yields nothing,
 * because each enumerator's first MoveNext returns false.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace DataLayer
{
    public class EmptyQueryResult: IQueryResult
    {
        /// <summary>
        /// Keeps no state, so Reset and Dispose have nothing to do and Current is always null.
        /// </summary>
        private class Enumerator : IEnumerator<Record>
        {
            void IEnumerator.Reset()
            {
            }

            public Record Current
            {
                get { return null; }
            }

            object IEnumerator.Current
            {
                get { return null; }
            }

            public bool MoveNext()
            {
                return false;
            }

            public void Dispose()
            {
            }
        }

        public int GetFieldCount()
        {
            return 0;
        }

        public MetaDataDefinition.Revisions.R1.ReadOnly.IFieldMetaData GetFieldDef(int i)
        {
            return null;
        }

        public Type GetFieldType(int i)
        {
            return null;
        }

        public string GetQueryFieldName(int i)
        {
            return null;
        }

        public bool IsValueSubstituted(QueryField queryField)
        {
            return false;
        }

        public IEnumerator<Record> GetEnumerator()
        {
            return new Enumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return new Enumerator();
        }
    }
}
