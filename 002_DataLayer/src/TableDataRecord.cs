/*
 * Exposes one DataRow through IDataRecord, so a DataTable row can be read like a data reader's
 * current row. Column metadata comes from the row's table. Typed getters are plain casts of the
 * stored object, and the byte, char and nested-reader members throw NotSupportedException.
 */
using System;
using System.Data;

namespace DataLayer
{
    public sealed class TableDataRecord: IDataRecord
    {
        /// <summary>
        /// Every read goes straight to this row, so later changes to the row are seen.
        /// </summary>
        private readonly DataRow Row;

        public TableDataRecord(DataRow row)
        {
            Row = row;
        }

        public object this[string name] => Row[name];

        public object this[int i] => Row[i];

        public int FieldCount => Row.Table.Columns.Count;

        /// <summary>
        /// Typed getters unbox without converting, so the column must hold exactly that type. A
        /// DBNull value, or an Int32 read with GetInt64, throws InvalidCastException.
        /// </summary>
        public bool GetBoolean(int i)
        {
            return (bool) Row[i];
        }

        public byte GetByte(int i)
        {
            return (byte) Row[i];
        }

        public long GetBytes(int i, long fieldOffset, byte[] buffer, int bufferoffset, int length)
        {
            throw new NotSupportedException("GetBytes is not supported.");
        }

        public char GetChar(int i)
        {
            return (char) Row[i];
        }

        public long GetChars(int i, long fieldoffset, char[] buffer, int bufferoffset, int length)
        {
            throw new NotSupportedException("GetChars is not supported.");
        }

        public IDataReader GetData(int i)
        {
            throw new NotSupportedException("GetData is not supported.");
        }

        public string GetDataTypeName(int i)
        {
            return Row.Table.Columns[i].DataType.Name;
        }

        public DateTime GetDateTime(int i)
        {
            return (DateTime) Row[i];
        }

        public decimal GetDecimal(int i)
        {
            return (decimal) Row[i];
        }

        public double GetDouble(int i)
        {
            return (double) Row[i];
        }

        public Type GetFieldType(int i)
        {
            return Row.Table.Columns[i].DataType;
        }

        public float GetFloat(int i)
        {
            return (float) Row[i];
        }

        public Guid GetGuid(int i)
        {
            return (Guid) Row[i];
        }

        public short GetInt16(int i)
        {
            return (short) Row[i];
        }

        public int GetInt32(int i)
        {
            return (int) Row[i];
        }

        public long GetInt64(int i)
        {
            return (long) Row[i];
        }

        public string GetName(int i)
        {
            return Row.Table.Columns[i].ColumnName;
        }

        public int GetOrdinal(string name)
        {
            return Row.Table.Columns[name].Ordinal;
        }

        public string GetString(int i)
        {
            return (string) Row[i];
        }

        public object GetValue(int i)
        {
            return Row[i];
        }

        /// <summary>
        /// Copies as many values as both the array and the column count allow, then returns that
        /// count. For example, a 3-slot array over a 5-column row receives columns 0 to 2 and
        /// returns 3. A null array returns -1.
        /// </summary>
        public int GetValues(object[] values)
        {
            if (values == null)
            {
                return -1;
            }

            int columns = Row.Table.Columns.Count;
            int fields = -1;

            for (fields = 0; fields < values.Length && fields < columns; fields++)
            {
                values[fields] = Row[fields];
            }

            return fields;
        }

        /// <summary>
        /// Null checks go through DataRow.IsNull rather than comparing the stored value.
        /// </summary>
        public bool IsDBNull(int i)
        {
            return Row.IsNull(i);
        }
    };
}
