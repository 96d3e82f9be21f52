/*
 * Extends DataValue for fields whose column may have field metadata, looked up in the record's
 * FieldMetaData by FieldIndex. Its hiding GetValue and GetString choose a path by the metadata's
 * DBDataType: password fields may be blanked or re-encrypted depending on the table map's
 * PasswordFieldBehavior, and binary fields are hashed. Other fields go through
 * FetchAndConvertValue, which reads the column with the getter for its reader type and converts
 * the result to the metadata type. Because these members use new rather than override, code
 * holding a DataValue reference still runs the base reads.
 */
using ServiceManager.Service.Common;
using System;
using System.Text;
using System.Data;
using MetaDataDefinition;
using MetaDataDefinition.Revisions.R1;
using CentralConfig.Contract;
using IFieldMetaData = MetaDataDefinition.Revisions.R1.ReadOnly.IFieldMetaData;

namespace DataLayer
{
    public class ObjectDataValue: DataValue 
    {
        /// <summary>
        /// Set only at construction; the three-parameter constructor passes false.
        /// </summary>
        public readonly bool IsSubstituted;

        internal ObjectDataValue(Record record, int fieldIndex, bool useServerTimeZone)
            : this(record, fieldIndex, false, useServerTimeZone)
        {
        }

        internal ObjectDataValue(Record record, int fieldIndex, bool isSubstituted, bool useServerTimeZone)
            : base(record, fieldIndex, useServerTimeZone)
        {
            IsSubstituted = isSubstituted;
        }

        #region Operators
        /// <summary>
        /// Every operator here throws at run time, as in DataValue.
        /// </summary>
        public static ObjectDataValue operator +(ObjectDataValue left, ObjectDataValue right)
        {
            throw new Exception("ObjectDataValue.operator +: not implemented at run time"._S());
        }
        public static ObjectDataValue operator -(ObjectDataValue left, ObjectDataValue right)
        {
            throw new Exception("ObjectDataValue.operator -: not implemented at run time"._S());
        }
        public static ObjectDataValue operator *(ObjectDataValue left, ObjectDataValue right)
        {
            throw new Exception("ObjectDataValue.operator *: not implemented at run time"._S());
        }
        public static ObjectDataValue operator /(ObjectDataValue left, ObjectDataValue right)
        {
            throw new Exception("ObjectDataValue.operator /: not implemented at run time"._S());
        }
        public static ObjectDataValue operator %(ObjectDataValue left, ObjectDataValue right)
        {
            throw new Exception("ObjectDataValue.operator %: not implemented at run time"._S());
        }
        public static ObjectDataValue operator &(ObjectDataValue left, ObjectDataValue right)
        {
            throw new Exception("ObjectDataValue.operator &: not implemented at run time"._S());
        }
        public static ObjectDataValue operator |(ObjectDataValue left, ObjectDataValue right)
        {
            throw new Exception("ObjectDataValue.operator |: not implemented at run time"._S());
        }
        public static ObjectDataValue operator ^(ObjectDataValue left, ObjectDataValue right)
        {
            throw new Exception("ObjectDataValue.operator ^: not implemented at run time"._S());
        }
        public static ObjectDataValue operator <<(ObjectDataValue left, int right)
        {
            throw new Exception("ObjectDataValue.operator <<: not implemented at run time"._S());
        }
        public static ObjectDataValue operator >>(ObjectDataValue left, int right)
        {
            throw new Exception("ObjectDataValue.operator >>: not implemented at run time"._S());
        }
        public static ObjectDataValue operator ~(ObjectDataValue oper)
        {
            throw new Exception("ObjectDataValue.operator ~: not implemented at run time"._S());
        }

        /// <summary>
        /// Chosen over the DataValue version when both operands are statically ObjectDataValue, so
        /// a check written as value == null on an ObjectDataValue variable throws here.
        /// </summary>
        public static bool operator ==(ObjectDataValue left, ObjectDataValue right)
        {
            throw new Exception("ObjectDataValue.operator ==: not implemented at run time"._S());
        }
        public static bool operator !=(ObjectDataValue left, ObjectDataValue right)
        {
            throw new Exception("ObjectDataValue.operator !=: not implemented at run time"._S());
        }
        public static bool operator <(ObjectDataValue left, ObjectDataValue right)
        {
            throw new Exception("ObjectDataValue.operator <: not implemented at run time"._S());
        }
        public static bool operator <=(ObjectDataValue left, ObjectDataValue right)
        {
            throw new Exception("ObjectDataValue.operator <=: not implemented at run time"._S());
        }
        public static bool operator >(ObjectDataValue left, ObjectDataValue right)
        {
            throw new Exception("ObjectDataValue.operator >: not implemented at run time"._S());
        }
        public static bool operator >=(ObjectDataValue left, ObjectDataValue right)
        {
            throw new Exception("ObjectDataValue.operator >=: not implemented at run time"._S());
        }
        #endregion Operators
        /// <summary>
        /// Replaces any earlier decryptor, and passing null turns decryption off. It affects the
        /// inherited GetString and FetchString, not this class's GetString or GetValue.
        /// </summary>
        public void AttachDecryptor(Func<string, string> decryptor)
        {
            _decryptor = decryptor;
        }

        // The base class DataValue always fetches the underlying from SqlDataReader
        // however, object fields may need conversion to another type. In particular
        // DBObjectReference needs to be converted to int, while Password type
        // must be returned encrypted (S3046059).
        public new object GetValue()
        {
            // A value without a column skips all metadata handling.
            if (FieldIndex == -1)
                return Value;
            else
            {
                // Metadata is indexed by the same FieldIndex as the reader column; a null entry
                // sends the read down the plain path at the end.
                IFieldMetaData fmd = _record.of.FieldMetaData[FieldIndex];
                if (fmd != null)
                {
                    // With Default behavior, a Password field returns only an empty string and
                    // never its stored content. Other behaviors fall through to the general read
                    // below.
                    if (fmd.DataType == DBDataType.Password && _record.m_objectTableMap.PasswordFieldBehavior == PasswordFieldBehavior.Default)
                       return string.Empty;

                    // With Default behavior, an ExtendedPassword field is read and decrypted by
                    // FetchAndConvertValue, then encrypted again with the session's application ID
                    // through the configuration service. Callers therefore receive Encrypt's
                    // output, not the plain text.
                    if (fmd.DataType == DBDataType.ExtendedPassword && _record.m_objectTableMap.PasswordFieldBehavior == PasswordFieldBehavior.Default)
                    {
                        object value = FetchAndConvertValue(fmd.DataType);
                        return ServiceFactory.GetService<IConfigServiceAPI>().Encrypt((string)value, _record.m_objectTableMap.m_session.ApplicationID());
                    }
                    // Binary fields are not returned as bytes: the fetched byte array is passed to
                    // ConversionUtils.ComputeHash, and that result is returned instead.
                    if (fmd.DataType.IsBinaryType())
                    {
                        var value = (byte[])FetchAndConvertValue(fmd.DataType);

                        var result = SaaS.Shared.ConversionUtils.ComputeHash(value);

                        return result;
                    }
                    return FetchAndConvertValue(fmd.DataType);
                }
                else
                {
                    // With no metadata, this behaves like the base GetValue: DBNull becomes null
                    // and DateTime values are time-zone adjusted.
                    object value = _record.m_dataRecord.GetValue(FieldIndex);
                    if (value.GetType() == typeof(DBNull))
                        value = null;

                    if (value is DateTime)
                        value = DateTimeConversions.AdjustDateTimeForReading((DateTime)value, _useServerTimeZone);

                    return value;
                }
            }
        }


        /// <summary>
        /// Tries to return the column value in preferred DB type. 
        /// If the underlying column has a different type, the type conversion is attempted
        /// per SQL type conversion rules.
        /// Calculated/aggregated fields are returned in their natural type per underlying provider.
        /// </summary>
        /// <remarks>
        /// Even though this method involves type conversion, the performance overhead is not noticeable
        /// given that such conversions are occur only for object (ODBC) fields.
        /// </remarks>
        private object FetchAndConvertValue(DBDataType expectedType)
        {
            // A database null returns null before any type inspection, so the later branches never
            // see DBNull.
            if (IsNull())
                return null;

            IDataRecord rec = _record.m_dataRecord;
            // The switch keys on the column's CLR type as reported by the reader, not on
            // expectedType, so each column is first read with its own typed getter.
            Type underType = rec.GetFieldType(FieldIndex);

            object ret;
            switch (Type.GetTypeCode(underType))
            {
                case TypeCode.Boolean: ret = rec.GetBoolean(FieldIndex); break;
                // SByte is read with GetByte, and the unsigned 16-, 32- and 64-bit columns below
                // use the signed getters of the same width.
                case TypeCode.SByte:
                case TypeCode.Byte: ret = rec.GetByte(FieldIndex); break;
                case TypeCode.Char: ret = rec.GetChar(FieldIndex); break;
                case TypeCode.DateTime:
                    // A Date target is wrapped directly without time-zone adjustment. AbsTime and
                    // ExtAbsTime targets are standardized first and then adjusted, and any other
                    // target is only adjusted.
                    if (expectedType == DBDataType.Date)
                    {
                        ret = new Date(rec.GetDateTime(FieldIndex));
                    }
                    else if (expectedType == DBDataType.AbsTime || expectedType == DBDataType.ExtAbsTime)
                    {
                        ret = DBDataTypeConversion.StandardizeDateTimeValue(expectedType, rec.GetDateTime(FieldIndex));
                        ret = DateTimeConversions.AdjustDateTimeForReading((DateTime)ret, _useServerTimeZone);
                    }
                    else
                    {
                        ret = DateTimeConversions.AdjustDateTimeForReading(rec.GetDateTime(FieldIndex), _useServerTimeZone);
                    }
                    break;
                case TypeCode.Empty:
                case TypeCode.DBNull: ret = null; break;
                case TypeCode.Decimal: ret = rec.GetDecimal(FieldIndex); break;
                case TypeCode.Double: ret = rec.GetDouble(FieldIndex); break;
                case TypeCode.Int16:
                case TypeCode.UInt16: ret = rec.GetInt16(FieldIndex); break;
                case TypeCode.Int32:
                case TypeCode.UInt32: ret = rec.GetInt32(FieldIndex); break;
                case TypeCode.Int64:
                case TypeCode.UInt64: ret = rec.GetInt64(FieldIndex); break;
                // Among object-typed columns, only byte[] and Guid are accepted; any other object
                // type throws.
                case TypeCode.Object:
                    if (underType == typeof(byte[]) || underType == typeof(Guid))
                        ret = rec.GetValue(FieldIndex);
                    else
                        throw new Exception("ObjectDataValue.Fetch: field of type 'Object' is not supported"._S());
                    break;
                // Single columns are read with GetDouble, so they come back as double.
                case TypeCode.Single: ret = rec.GetDouble(FieldIndex); break;
                case TypeCode.String: ret = rec.GetString(FieldIndex); break;
                default: throw new Exception("ObjectDataValue.Fetch: unexpected field type"._S());
            }

            // Conversion runs only when the reader type differs from the CLR type mapped from
            // expectedType. For example, an Int32 column whose expected type maps to decimal is
            // read as int and then converted. Date targets skip this step, so the Date built above
            // is kept. The default-currency delegate is passed unevaluated, so it runs only if the
            // conversion calls it.
            Type expected = expectedType.DBTypeToCLRType();
            if (underType != expected && expectedType != DBDataType.Date)
            {
                ret = DBDataTypeConversion.ConvertValueToType(expectedType, ret, () => CurrencyController.DefaultCurrencyDelegate(_record.m_objectTableMap.m_session), _record.m_objectTableMap.m_session);
            }

            // ExtendedPassword values are decrypted with the session's application ID as the last
            // step, after any conversion.
            if (expectedType == DBDataType.ExtendedPassword)
                ret = ServiceFactory.GetService<IConfigServiceAPI>().Decrypt((string)ret, _record.m_objectTableMap.m_session.ApplicationID());

            return ret;
        }

        /// <summary>
        /// A calculated value returns "" for null and its ToString otherwise, without the
        /// decryptor.
        /// </summary>
        public string GetString()
        {
            if (FieldIndex == -1)
                return Value == null ? "" : Value.ToString();

            IFieldMetaData fmd = _record.of.FieldMetaData[FieldIndex];

            if (fmd != null)
            {
                // For Password and ExtendedPassword, only PasswordFieldBehavior.Default changes
                // the result: Password gives "" and ExtendedPassword gives the Encrypt output, as
                // in GetValue. Any other behavior returns the converted value as text, decrypted
                // in the ExtendedPassword case.
                switch (fmd.DataType)
                {
                    case DBDataType.Password:
                        if (fmd.DataType == DBDataType.Password && _record.m_objectTableMap.PasswordFieldBehavior == PasswordFieldBehavior.Default)
                            return string.Empty;
                        {
                            object value = FetchAndConvertValue(fmd.DataType);
                            return (value == null) ? string.Empty : value.ToString();
                        }

                    case DBDataType.ExtendedPassword:
                        if (fmd.DataType == DBDataType.ExtendedPassword && _record.m_objectTableMap.PasswordFieldBehavior == PasswordFieldBehavior.Default)
                        {
                            var value = FetchAndConvertValue(fmd.DataType);
                            return ServiceFactory.GetService<IConfigServiceAPI>().Encrypt((string)value, _record.m_objectTableMap.m_session.ApplicationID());
                        }
                        {
                            object value = FetchAndConvertValue(fmd.DataType);
                            return (value == null) ? string.Empty : value.ToString();
                        }

                    // Other types return the converted value's ToString, or "" for a database
                    // null. Binary fields are not hashed here, unlike in GetValue.
                    default:
                        {
                            object value = FetchAndConvertValue(fmd.DataType);
                            return (value == null) ? "" : value.ToString();
                        }
                }
            }
            else
            {
                // Without metadata, a database null returns null rather than "", unlike the other
                // paths of this method.
                if (_record.m_dataRecord.IsDBNull(FieldIndex))
                    return null;

                object value = _record.m_dataRecord.GetValue(FieldIndex);
                if (value is DateTime)
                    value = DateTimeConversions.AdjustDateTimeForReading((DateTime)value, _useServerTimeZone);
                return (value == null) ? "" : value.ToString();
            }
        }
        /// <summary>
        /// Returns the record's field definition for a column, or null for a calculated value.
        /// </summary>
        public IFieldMetaData GetFieldDef()
        {
            if (FieldIndex != -1)
                return _record.GetFieldDef(FieldIndex);
            else
                return null;
        }


        /// <summary>
        /// Value-type conversions call .Value on the Fetch result, so a null field throws
        /// InvalidOperationException.
        /// </summary>
        public static implicit operator int(ObjectDataValue d)
        {
            return d.FetchInt().Value;
        }
        public static implicit operator byte(ObjectDataValue d)
        {
            return d.FetchByte().Value;
        }
        public static implicit operator short(ObjectDataValue d)
        {
            return d.FetchShort().Value;
        }
        public static implicit operator long(ObjectDataValue d)
        {
            return d.FetchLong().Value;
        }
        public static implicit operator decimal(ObjectDataValue d)
        {
            return d.FetchDecimal().Value;
        }
        public static implicit operator bool(ObjectDataValue d)
        {
            return d.FetchBool().Value;
        }
        public static implicit operator string(ObjectDataValue d)
        {
            return d.FetchString();
        }

        /// <summary>
        /// Unlike the DataValue conversion, a null field is not mapped to DateTime.MinValue; .Value
        /// throws InvalidOperationException instead.
        /// </summary>
        public static implicit operator DateTime(ObjectDataValue d)
        {
            return d.FetchDateTime().Value;
        }
        /// <summary>
        /// Returns FetchDate's result directly, so a null field gives a null Date rather than the
        /// MinValue date that the DataValue conversion gives.
        /// </summary>
        public static implicit operator Date(ObjectDataValue d)
        {
            return d.FetchDate();
        }
        public static implicit operator Currency(ObjectDataValue d)
        {
            throw new NotImplementedException("Conversion to Currency is not implemented in Record type.");
        }
        /// <summary>
        /// Valid only for a column whose metadata type is Password; a calculated value, missing
        /// metadata or any other type throws. A database null gives null. Otherwise FetchString's
        /// text, passed through any attached decryptor, is wrapped, and since FetchString reads the
        /// column directly, PasswordFieldBehavior does not blank it here.
        /// </summary>
        public static implicit operator PasswordField(ObjectDataValue d)
        {
            if (d.FieldIndex == -1)
                throw new Exception("ObjectDataValue: unable to get PasswordField: no metadata for the field"._S());
            IFieldMetaData fmd = d._record.of.FieldMetaData[d.FieldIndex];
            if (fmd == null)
                throw new Exception("ObjectDataValue: unable to get PasswordField: no metadata for the field"._S());
            if (fmd.DataType != DBDataType.Password)
                throw new Exception("ObjectDataValue: unable to get PasswordField: DBDataType is not Password"._S());
            if (d.IsNull())
                return null;

            return new PasswordField(d.FetchString());
        }
    }
   
}
