/*
 * Wraps one column of a Record row, or a calculated value, and exposes it through typed accessors.
 * When FieldIndex is -1 every accessor reads the Value field. Otherwise it reads column FieldIndex
 * from the record's m_dataRecord at call time, maps DBNull to null, and passes DateTime values
 * through DateTimeConversions.AdjustDateTimeForReading with the stored time-zone flag. String
 * reads may go through an optional decryptor function. Implicit conversions to primitive types go
 * through the Fetch methods, while conversions into DataValue and all operators throw at run time,
 * leaving Equals and GetHashCode for value comparison.
 */
using ServiceManager.DataLayer.Contract;
using System;
using System.Linq;
using System.Text;
using ServiceManager.Data.DataTypes;
using MetaDataDefinition.Revisions.R1;

namespace DataLayer
{
    /// <summary>
    /// Holds the row and a column position rather than a fetched value, so each accessor reads
    /// m_dataRecord when it is called.
    /// </summary>
    public class DataValue
    {
        /// <summary>
        /// Row this value reads from; readonly, so it stays the same Record for the life of the
        /// instance.
        /// </summary>
        protected readonly Record _record;
        /// <summary>
        /// Optional string transform applied by GetString and FetchString; null means strings pass
        /// through unchanged. ObjectDataValue.AttachDecryptor assigns it.
        /// </summary>
        protected Func<string, string> _decryptor;

        /// <summary>
        /// Column position in the row, or -1 for a value with no column, in which case the Value
        /// field holds the data.
        /// </summary>
        internal readonly int FieldIndex;
        /// <summary>
        /// Read only when FieldIndex is -1; column-backed instances read the row instead.
        /// </summary>
        internal object Value;

        /// <summary>
        /// Passed to every AdjustDateTimeForReading call, so all DateTime reads from the row are
        /// adjusted the same way.
        /// </summary>
        protected readonly bool _useServerTimeZone;

        internal DataValue(Record record, int fieldIndex, bool useServerTimeZone)
        {
            _record    = record;
            FieldIndex = fieldIndex;
            _useServerTimeZone = useServerTimeZone;
        }

        /// <summary>
        /// A calculated value has no column, so no name can be looked up and null is returned.
        /// </summary>
        public string GetFieldName()
        {
            if (FieldIndex != -1)
                return _record.GetQueryFieldName(FieldIndex);
            else
                return null;
        }

        /// <summary>
        /// A calculated value has no declared column type, so the runtime type of Value is used,
        /// and a null Value yields null.
        /// </summary>
        public Type GetFieldType()
        {
            if (FieldIndex != -1)
                return _record.GetFieldType(FieldIndex);
            else
                return GetCalcFieldType();
        }

        private Type GetCalcFieldType()
        {
            return Value == null ? null : Value.GetType();
        }

        /// <summary>
        /// For a column, asks the reader's DBNull flag without fetching the value; for a calculated
        /// value, a null Value counts as null.
        /// </summary>
        public virtual bool IsNull()
        {
            if (FieldIndex != -1)
                return _record.m_dataRecord.IsDBNull(FieldIndex);
            else
                return Value == null;
        }

        /// <summary>
        /// DBNull becomes null and DateTime values are time-zone adjusted; other types come back as
        /// the reader boxed them.
        /// </summary>
        public virtual object GetValue()
        {
            if (FieldIndex == -1)
                return Value;
            else
            {
                object value = _record.m_dataRecord.GetValue(FieldIndex);
                if (value.GetType() == typeof(DBNull))
                    value = null;
                else if (value is DateTime)
                    value = DateTimeConversions.AdjustDateTimeForReading((DateTime)value, _useServerTimeZone);
                return value;
            }
        }
        /// <summary>
        /// Same as GetValue, except that a database null stays DBNull.Value, so callers can tell it
        /// apart from a plain null. A calculated value with a null Value is still returned as null.
        /// </summary>
        public virtual object GetDBValue()
        {
            if (FieldIndex == -1)

                return Value;
            else
            {
                object value = _record.m_dataRecord.GetValue(FieldIndex);
                if (value.GetType() == typeof(DBNull))
                    value = DBNull.Value;
                else if (value is DateTime)
                    value = DateTimeConversions.AdjustDateTimeForReading((DateTime)value, _useServerTimeZone);
                return value;
            }
        }

        /// <summary>
        /// Each operand is first passed through FunctionEvalImpl.FetchIfDBValueImpl, and both
        /// results then go to DBDataTypeConversion.PromoteToCommonType, which may replace them
        /// through the ref parameters.
        /// </summary>
        public static void PromoteToCommonType(ref object a, ref object b, ISessionContext context)
        {
            a = FunctionEvalImpl.FetchIfDBValueImpl(a);
            b = FunctionEvalImpl.FetchIfDBValueImpl(b);
            DBDataTypeConversion.PromoteToCommonType(ref a, ref b, context);
        }

        public string AsString()
        {
            return GetString();
        }

        /// <summary>
        /// Null and empty values both return "" without reaching the decryptor. Any other value is
        /// turned to text first, so an int 42 becomes "42" before the decryptor, if one is set,
        /// runs.
        /// </summary>
        public virtual string GetString()
        {
            string value = (GetValue()?.ToString()) ?? "";
            if (value == string.Empty)
                return "";
            else
                return _decryptor == null ? value : _decryptor(value);
        }

        /// <summary>
        /// The column path relies on the reader's GetInt32. The calculated path parses the text of
        /// Value: "42" gives 42, while "abc" or "4.5" gives 0 rather than null.
        /// </summary>
        public virtual int? FetchInt()
        {
            if (IsNull())
                return null;
            else if (FieldIndex != -1)
                return _record.m_dataRecord.GetInt32(FieldIndex);
            else
                return int.TryParse(Value?.ToString(), out int result) ? result : 0;
        }

        /// <summary>
        /// There is no fallback conversion here. A calculated Value must be a boxed short, so a
        /// boxed int 5 throws InvalidCastException on unboxing; FetchShort handles that case.
        /// </summary>
        public virtual short? FetchSmallInt()
        {
            if (IsNull())
                return null;
            else
                return FieldIndex == -1 ? (short)Value : _record.m_dataRecord.GetInt16(FieldIndex);
        }

        /// <summary>
        /// The exact read is tried first. An InvalidCastException, for example from unboxing a
        /// boxed int 200 as byte?, falls back to Convert.ToByte, giving 200. A value outside 0-255,
        /// such as 300, makes Convert throw OverflowException.
        /// </summary>
        public virtual byte? FetchByte()
        {
            byte? result;
            try
            {
                result = IsNull() ? null : (FieldIndex == -1 ? (byte?)Value : _record.m_dataRecord.GetByte(FieldIndex));
            }
            catch (InvalidCastException)
            {
                result = Convert.ToByte(FieldIndex == -1 ? Value : _record.m_dataRecord.GetValue(FieldIndex));
            }
            return result;
        }

        /// <summary>
        /// Calling GetBytes with a null buffer returns the field's total length, which sizes the
        /// array before the second call copies the bytes. A 10-byte column gives length 10 and one
        /// 10-byte copy from offset 0.
        /// </summary>
        public virtual byte[] FetchByteArray()
        {
            if (IsNull())
                return null;
            if (FieldIndex == -1)
                return (byte[])Value;
            long length = _record.m_dataRecord.GetBytes(FieldIndex, 0, null, 0, 0);
            byte[] ret = new byte[length];
            _record.m_dataRecord.GetBytes(FieldIndex, 0, ret, 0, (int)length);
            return ret;
        }

        /// <summary>
        /// Same pattern as FetchByte: a boxed int 7 fails the short? unboxing and Convert.ToInt16
        /// turns it into 7, while 40000 overflows and throws.
        /// </summary>
        public virtual short? FetchShort()
        {
            short? result;
            try
            {
                result = IsNull() ? null : (FieldIndex == -1 ? (short?)Value : _record.m_dataRecord.GetInt16(FieldIndex));
            }
            catch (InvalidCastException)
            {
                result = Convert.ToInt16(FieldIndex == -1 ? Value : _record.m_dataRecord.GetValue(FieldIndex));
            }
            return result;
        }

        /// <summary>
        /// There is no fallback: a calculated Value must be a boxed long, and a column value must
        /// be readable through GetInt64.
        /// </summary>
        public virtual long? FetchLong()
        {
            if (IsNull())
                return null;
            else
                return FieldIndex == -1 ? (long)Value : _record.m_dataRecord.GetInt64(FieldIndex);
        }
        /// <summary>
        /// The column path already goes through Convert.ToDecimal, so a double column holding 1.5
        /// gives 1.5m. The catch serves a calculated Value that is not a boxed decimal, such as a
        /// boxed int 3, which becomes 3m.
        /// </summary>
        public virtual Decimal? FetchDecimal()
        {
            decimal? result;
            try
            {
                result =  IsNull() ? null
                            : (FieldIndex == -1 ? (decimal?)Value : Convert.ToDecimal(_record.m_dataRecord.GetValue(FieldIndex)));
            }
            catch (InvalidCastException)
            {
                result = Convert.ToDecimal(FieldIndex == -1 ? Value : _record.m_dataRecord.GetValue(FieldIndex));
            }
            return result;
       }

        /// <summary>
        /// A calculated Value must be a boxed bool; no conversion is attempted.
        /// </summary>
        public virtual bool? FetchBool()
        {
            if (IsNull())
                return null;
            else
                return FieldIndex == -1 ?  (bool)Value : _record.m_dataRecord.GetBoolean(FieldIndex);
        }

        /// <summary>
        /// Only the column path is time-zone adjusted; a calculated Value is returned as stored.
        /// </summary>
        public virtual DateTime? FetchDateTime()
        {
            if (IsNull())
                return null;
            else
                return FieldIndex == -1
                    ? (DateTime?)Value
                    : DateTimeConversions.AdjustDateTimeForReading(_record.m_dataRecord.GetDateTime(FieldIndex), _useServerTimeZone);
        }
        /// <summary>
        /// Reads exactly as FetchDateTime does: column values are adjusted with the same flag, and
        /// calculated values are returned unchanged.
        /// </summary>
        public virtual DateTime? FetchOrgDateTime()
        {
            if (IsNull())
                return null;
            else
                return FieldIndex == -1
                    ? (DateTime?)Value
                    : DateTimeConversions.AdjustDateTimeForReading(_record.m_dataRecord.GetDateTime(FieldIndex), _useServerTimeZone);
        }

        /// <summary>
        /// Builds a Date through Date's conversion from DateTime. A calculated Value must therefore
        /// be a boxed DateTime, and column values are time-zone adjusted before the conversion.
        /// </summary>
        public virtual Date FetchDate()
        {
            if (IsNull())
                return null;
            else
                return FieldIndex == -1
                    ? (Date)((DateTime)Value)
                    : (Date)DateTimeConversions.AdjustDateTimeForReading(_record.m_dataRecord.GetDateTime(FieldIndex), _useServerTimeZone);
        }

        /// <summary>
        /// A database null returns null, whereas GetString returns "". A calculated Value that is
        /// not a string becomes null through the as cast, and an empty string is still passed to
        /// the decryptor if one is set.
        /// </summary>
        public virtual string FetchString()
        {
            if (IsNull())
                return null;
            string ret;
            if (FieldIndex == -1)
                ret = Value as string;
            else
                ret = _record.m_dataRecord.GetString(FieldIndex);
            return _decryptor == null ? ret : _decryptor(ret);
        }

        #region Cast operators
        /// <summary>
        /// Conversions to value types call .Value on the Fetch result, so a null field throws
        /// InvalidOperationException. Only the DateTime and Date conversions below map null to a
        /// default, and the string conversion returns null.
        /// </summary>
        public static implicit operator int(DataValue d)
        {
            return d.FetchInt().Value;
        }
        public static implicit operator byte(DataValue d)
        {
            return d.FetchByte().Value;
        }
        public static implicit operator short(DataValue d)
        {
            return d.FetchShort().Value;
        }
        public static implicit operator long(DataValue d)
        {
            return d.FetchLong().Value;
        }
        public static implicit operator decimal(DataValue d)
        {
            return d.FetchDecimal().Value;
        }
        public static implicit operator bool(DataValue d)
        {
            return d.FetchBool().Value;
        }
        public static implicit operator string(DataValue d)
        {
            return d.FetchString();
        }

        /// <summary>
        /// A null field yields DateTime.MinValue instead of throwing.
        /// </summary>
        public static implicit operator DateTime(DataValue d)
        {
            return (d.IsNull()) ? DateTime.MinValue : d.FetchDateTime().Value;
        }
        public static implicit operator Date(DataValue d)
        {
            return (d.IsNull()) ? (Date)DateTime.MinValue : d.FetchDate();
        }

        /// <summary>
        /// Each conversion into DataValue throws when executed; instances come only from the
        /// internal constructor.
        /// </summary>
        public static implicit operator DataValue(int i)
        {
            throw new Exception("DataValue.conversion from int: not implemented at run time"._S());
        }
        public static implicit operator DataValue(long i)
        {
            throw new Exception("DataValue.conversion from Int64: not implemented at run time"._S());
        }
        public static implicit operator DataValue(string s)
        {
            throw new Exception("DataValue.conversion from string: not implemented at run time"._S());
        }
        public static implicit operator DataValue(DateTime d)
        {
            throw new Exception("DataValue.conversion from DateTime: not implemented at run time"._S());
        }
        public static implicit operator DataValue(decimal d)
        {
            throw new Exception("DataValue.conversion from decimal: not implemented at run time"._S());
        }
        public static implicit operator DataValue(bool b)
        {
            throw new Exception("DataValue.conversion from bool: not implemented at run time"._S());
        }
        public static implicit operator DataValue(string[] sa)
        {
            throw new Exception("DataValue.conversion from string[]: not implemented at run time"._S());
        }
        public static implicit operator DataValue(Currency d)
        {
            throw new NotImplementedException("DataValue.conversion from Currency: not implemented at run time"._S());
        }
        #endregion

        #region Operators

        /// <summary>
        /// Arithmetic on DataValue throws at run time. Read typed values through the Fetch methods
        /// or conversions and compute on those.
        /// </summary>
        public static DataValue operator +(DataValue left, DataValue right)
        {
            throw new Exception("DataValue.operator +: not implemented at run time"._S());
        }
        public static DataValue operator -(DataValue left, DataValue right)
        {
            throw new Exception("DataValue.operator -: not implemented at run time"._S());
        }
        public static DataValue operator *(DataValue left, DataValue right)
        {
            throw new Exception("DataValue.operator *: not implemented at run time"._S());
        }
        public static DataValue operator /(DataValue left, DataValue right)
        {
            throw new Exception("DataValue.operator /: not implemented at run time"._S());
        }


        /// <summary>
        /// == and != throw as well, and because they take DataValue operands, even a check written
        /// as value == null reaches this operator. Use Equals, is null or ReferenceEquals instead.
        /// </summary>
        public static bool operator ==(DataValue left, DataValue right)
        {
            throw new Exception("DataValue.operator ==: not implemented at run time"._S());
        }
        public static bool operator !=(DataValue left, DataValue right)
        {
            throw new Exception("DataValue.operator !=: not implemented at run time"._S());
        }
        public static bool operator <(DataValue left, DataValue right)
        {
            throw new Exception("DataValue.operator <: not implemented at run time"._S());
        }
        public static bool operator <=(DataValue left, DataValue right)
        {
            throw new Exception("DataValue.operator <=: not implemented at run time"._S());
        }
        public static bool operator >(DataValue left, DataValue right)
        {
            throw new Exception("DataValue.operator >: not implemented at run time"._S());
        }
        public static bool operator >=(DataValue left, DataValue right)
        {
            throw new Exception("DataValue.operator >=: not implemented at run time"._S());
        }
        #endregion Operators

        /// <summary>
        /// Returns true for exactly these ten types and false for any other, including nullable
        /// forms such as typeof(int?).
        /// </summary>
        public static bool ConversionExists(Type t)
        {
            return t == typeof(System.Int32)
                || t == typeof(System.Byte)
                || t == typeof(System.Int16)
                || t == typeof(System.Decimal)
                || t == typeof(System.Int64)
                || t == typeof(System.Boolean)
                || t == typeof(System.String)
                || t == typeof(System.DateTime)
                || t == typeof(Date)
                || t == typeof(Currency);
        }

        /// <summary>
        /// Value equality applies only when obj's exact runtime type is DataValue or
        /// ObjectDataValue; other subclasses fall back to reference equality. Both sides are read
        /// through DataValue.GetValue, not ObjectDataValue's hiding version. Two null fields are
        /// equal, and a row int 5 equals a calculated boxed int 5, but int 5 and long 5 are not
        /// equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;
            if (obj.GetType() == typeof(DataValue) || obj.GetType() == typeof(ObjectDataValue))
            {
                object left  = GetValue();
                object right = ((DataValue)obj).GetValue();

                return left == null ? right == null : left.Equals(right); 
            }
            return base.Equals(obj);
        }

        /// <summary>
        /// The hash comes from the same GetValue result that Equals uses, with 0 for null, so equal
        /// instances hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            return GetValue()?.GetHashCode() ?? 0;
        }
    }
}
