using System;

namespace DataLayer.SimpleParser
{
    /// <summary>
    /// Expression utility functions.
    /// </summary>
    public static class ExpressionUtility
    {
        public static Exception CreateExceptionForShouldNotBeHere()
        {
            return new ApplicationException();
        }

        /// <summary>
        /// Create recursion depth exceed exception.
        /// </summary>
        /// <returns>
        /// Application exception.
        /// </returns>
        public static Exception CreateDepthExceededException()
        {
            return new ApplicationException();
        }

        /// <summary>
        /// Whether the type code is an integer type or not.
        /// </summary>
        /// <param name="tc">Type code to test.</param>
        /// <returns>
        /// True, if the type is an integer type; otherwise false.
        /// </returns>
        public static Boolean IsInteger(this TypeCode tc)
        {
            switch (tc)
            {
                case TypeCode.SByte:
                case TypeCode.Int16:
                case TypeCode.Int32:
                case TypeCode.Int64:
                case TypeCode.Byte:
                case TypeCode.UInt16:
                case TypeCode.UInt32:
                case TypeCode.UInt64:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Whether the type code is a numeric type or not.
        /// </summary>
        /// <param name="tc">Type code to test.</param>
        /// <returns>
        /// True, if the type is a numeric type; otherwise false.
        /// </returns>
        public static Boolean IsNumeric(this TypeCode tc)
        {
            switch (tc)
            {
                case TypeCode.SByte:
                case TypeCode.Int16:
                case TypeCode.Int32:
                case TypeCode.Int64:
                case TypeCode.Byte:
                case TypeCode.UInt16:
                case TypeCode.UInt32:
                case TypeCode.UInt64:
                case TypeCode.Decimal:
                case TypeCode.Single:
                case TypeCode.Double:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Whether the type code is a text type or not.
        /// </summary>
        /// <param name="tc">Type code to test.</param>
        /// <returns>
        /// True, if the type is a text type; otherwise false.
        /// </returns>
        public static Boolean IsText(TypeCode tc)
        {
            return tc == TypeCode.Char || tc == TypeCode.String;
        }

        /// <summary>
        /// Converts a type code value to a type.
        /// </summary>
        /// <param name="typecode">The type code.</param>
        /// <returns>
        /// The type corresponding to the type code.
        /// </returns>
        public static Type GetType(TypeCode typecode)
        {
            switch (typecode)
            {
                case TypeCode.Boolean:
                    return typeof(Boolean);
                case TypeCode.Byte:
                    return typeof(Byte);
                case TypeCode.Char:
                    return typeof(Char);
                case TypeCode.DBNull:
                    return typeof(DBNull);
                case TypeCode.DateTime:
                    return typeof(DateTime);
                case TypeCode.Decimal:
                    return typeof(Decimal);
                case TypeCode.Double:
                    return typeof(Double);
                case TypeCode.Empty:
                    return typeof(void);
                case TypeCode.Int16:
                    return typeof(Int16);
                case TypeCode.Int32:
                    return typeof(Int32);
                case TypeCode.Int64:
                    return typeof(Int64);
                case TypeCode.Object:
                    return typeof(Object);
                case TypeCode.SByte:
                    return typeof(SByte);
                case TypeCode.Single:
                    return typeof(Single);
                case TypeCode.String:
                    return typeof(String);
                case TypeCode.UInt16:
                    return typeof(UInt16);
                case TypeCode.UInt32:
                    return typeof(UInt32);
                case TypeCode.UInt64:
                    return typeof(UInt64);
            }
            throw new ArgumentException();
        }

        /// <summary>
        /// Get a relaxed numeric type of two numeric types.
        /// </summary>
        /// <param name="first">The first numeric type.</param>
        /// <param name="second">The second numeric type.</param>
        /// <returns>
        /// The relaxed numeric type.
        /// </returns>
        public static TypeCode GetRelaxedNumericType(TypeCode first, TypeCode second)
        {
            if
            (
                (Int32)first < (Int32)TypeCode.SByte || (Int32)first > (Int32)TypeCode.Decimal ||
                (Int32)second < (Int32)TypeCode.SByte || (Int32)second > (Int32)TypeCode.Decimal
            )
            {
                throw new ArgumentException();
            }
            if (first == second)
            {
                return first;
            }
            TypeCode greater = ((Int32)first >= (Int32)second ? first : second);
            TypeCode less = ((Int32)first <= (Int32)second ? first : second);

            switch (greater)
            {
                case TypeCode.Decimal:
                    return (less == TypeCode.Double || less == TypeCode.Single) ? less : TypeCode.Decimal;
                case TypeCode.SByte:
                case TypeCode.Int16:
                case TypeCode.Int32:
                case TypeCode.Int64:
                case TypeCode.Single:
                case TypeCode.Double:
                    return greater;
                case TypeCode.Byte:
                case TypeCode.UInt16:
                    switch (less)
                    {
                        case TypeCode.SByte:
                        case TypeCode.Int16:
                            return TypeCode.Int32;
                    }
                    return greater;
                case TypeCode.UInt32:
                case TypeCode.UInt64:
                    switch (less)
                    {
                        case TypeCode.SByte:
                        case TypeCode.Int16:
                        case TypeCode.Int32:
                        case TypeCode.Int64:
                            return TypeCode.Int64;
                    }
                    return greater;
            }
            throw ExpressionUtility.CreateExceptionForShouldNotBeHere();
        }

        /// <summary>
        /// Get the combine text type of two text types.
        /// </summary>
        /// <param name="first">The first text type.</param>
        /// <param name="second">The second text type.</param>
        /// <returns>One of the two text types.</returns>
        public static TypeCode GetRelaxedTextType(TypeCode first, TypeCode second)
        {
            if (
                    (first != TypeCode.Char && first != TypeCode.String) ||
                    (second != TypeCode.Char && second != TypeCode.String)
                )
            {
                throw new ArgumentException();
            }
            return first != second ? TypeCode.String : first;
        }
        public static Type GetAssignType(Type left, Type right)
        {
            if (left == right || left.IsAssignableFrom(right) || right == typeof(DBNull))
            {
                return left;
            }
            if (left == typeof(DBNull))
            {
                return right;
            }
            if(IsNumeric(Type.GetTypeCode(left)) && IsNumeric(Type.GetTypeCode(right)))
            {
                return left;
            }
            return null;
        }

        /// <summary>
        /// Whether the first type and the second type are compatible or not.
        /// </summary>
        /// <param name="first">The first type.</param>
        /// <param name="second">The second type.</param>
        /// <returns>
        /// Whether the first type and the second type are compatible or not.
        /// </returns>
        public static Boolean AreTypesCompatible(Type first, Type second)
        {
            return first == second || first.IsAssignableFrom(second);
        }

        /// <summary>
        /// Whether the left type is equatable to the right type or not.
        /// </summary>
        /// <param name="left">One object to test for equality.</param>
        /// <param name="right">The other object to test for equality.</param>
        /// <remarks>
        /// All of the below combinations are equatables.
        /// - numeric, string
        /// - string, non-numeric
        /// - reference type, type equal or derived
        /// - nullable type, value type
        /// </remarks>
        public static Boolean IsEquatable(Type left, Type right)
        {
            if (left == right || left.IsAssignableFrom(right) || left == typeof(DBNull) || right == typeof(DBNull))
            {
                return true;
            }
            TypeCode tcLeft = Type.GetTypeCode(left), tcRight = Type.GetTypeCode(right);
            if (IsNumeric(tcLeft) && IsNumeric(tcRight))
            {
                return true;
            }
            if (tcLeft == TypeCode.String || tcRight == TypeCode.String)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Whether the left object is equal to the right object or not.
        /// </summary>
        /// <param name="left">One object to test for equality.</param>
        /// <param name="right">The other object to test for equality.</param>
        /// <returns>
        /// Whether the left object is equal to the right object or not.
        /// </returns>
        /// <remarks>
        /// When the left object type is not equal to the right one, in cases like the below, this method
        /// will convert one to the other anyway:
        /// - numeric, string
        /// - any object and null
        /// - string, non-numeric
        /// - reference type, type equal or derived
        /// 
        /// In other cases, the method just returns false.
        /// </remarks>
        public static Boolean IsEqual(Object left, Object right)
        {
            if (left == right)
            {
                return true;
            }
            if (left == null || right == null)
            {
                return false;
            }
            Type typeLeft = left.GetType(), typeRight = right.GetType();
            if (typeLeft == typeRight || typeLeft.IsAssignableFrom(typeRight))
            {
                return left.Equals(right);
            }
            TypeCode tcLeft = Type.GetTypeCode(typeLeft), tcRight = Type.GetTypeCode(typeRight);
            if (IsNumeric(tcLeft) && IsNumeric(tcRight))
            {
                TypeCode rNumeric = GetRelaxedNumericType(tcLeft, tcRight);
                if (tcLeft != rNumeric)
                {
                    left = ((IConvertible)left).ToType(ExpressionUtility.GetType(rNumeric), null);
                }
                if (tcRight != rNumeric)
                {
                    right = ((IConvertible)right).ToType(ExpressionUtility.GetType(rNumeric), null);
                }
                return left.Equals(right);
            }
            else if (tcLeft == TypeCode.String || tcRight == TypeCode.String)
            {
                return left.ToString() == right.ToString();
            }
            return false;
        }

        /// <summary>
        /// Whether the left type and the right type are comparable or not.
        /// </summary>
        /// <param name="left">One type to test for comparable.</param>
        /// <param name="right">The other type to test for comparable.</param>
        /// <returns>Whether the left type and the right type are comparable or not.</returns>
        /// <remarks>
        /// Any numeric type are comparable with each other.
        /// Any types that both implement IComparable interface are comparable, too.
        /// </remarks>
        public static Boolean IsComparable(Type left, Type right)
        {
            if (left == typeof(DBNull) || right == typeof(DBNull))
            {
                return true;
            }
            if (left == right || left.IsAssignableFrom(right))
            {
                return Array.IndexOf(left.GetInterfaces(), typeof(System.IComparable)) >= 0;
            }
            TypeCode tcLeft = Type.GetTypeCode(left), tcRight = Type.GetTypeCode(right);
            return IsNumeric(tcLeft) && IsNumeric(tcRight);
        }

        /// <summary>
        /// Compare the left object to the right object.
        /// </summary>
        /// <param name="left">The left opbject.</param>
        /// <param name="right">The right opbject.</param>
        /// <returns>
        /// 0: equal; greater than 0: left > right; less than 0: left < right.
        /// </returns>
        public static Int32 Compare(Object left, Object right)
        {
            if (left == right)
            {
                return 0;
            }
            if (left == null)
            {
                return -1;
            }
            if (right == null)
            {
                return 1;
            }
            Type leftType = left.GetType(), rightType = right.GetType();
            if (leftType == rightType || leftType.IsAssignableFrom(rightType))
            {
                return (left as IComparable).CompareTo(right);
            }
            TypeCode tcLeft = Type.GetTypeCode(leftType), tcRight = Type.GetTypeCode(rightType);
            if (IsNumeric(tcLeft) && IsNumeric(tcRight))
            {
                Type actualType = ExpressionUtility.GetType(ExpressionUtility.GetRelaxedNumericType(tcLeft, tcRight));
                return ((IComparable)((IConvertible)left).ToType(actualType, null)).CompareTo(((IConvertible)right).ToType(actualType, null));
            }
            throw new ArgumentException(S._S("Cann't compare objects of types '{0}' and '{1}'.", leftType.Name, rightType.Name));
        }

        #region Create Value-Type-Value

        /// <summary>
        /// Create a null value-type-value object by a type code.
        /// </summary>
        /// <param name="typeCode">The type code.</param>
        /// <returns>A null value-type-value object.</returns>
        /// <remarks>
        /// TypeCode.Empty, TypeCode.DBNull and TypeCode.Object is not allowed.
        /// </remarks>
        public static ITypeValue GetNullValue(TypeCode typeCode)
        {
            switch (typeCode)
            {
                case TypeCode.Boolean:
                    return ConstantValue<Boolean>.NullValue;
                case TypeCode.Byte:
                    return ConstantValue<Byte>.NullValue;
                case TypeCode.Char:
                    return ConstantValue<Char>.NullValue;
                case TypeCode.DateTime:
                    return ConstantValue<DateTime>.NullValue;
                case TypeCode.Decimal:
                    return ConstantValue<Decimal>.NullValue;
                case TypeCode.Double:
                    return ConstantValue<Double>.NullValue;
                case TypeCode.Int16:
                    return ConstantValue<Int16>.NullValue;
                case TypeCode.Int32:
                    return ConstantValue<Int32>.NullValue;
                case TypeCode.Int64:
                    return ConstantValue<Int64>.NullValue;
                case TypeCode.SByte:
                    return ConstantValue<SByte>.NullValue;
                case TypeCode.Single:
                    return ConstantValue<Single>.NullValue;
                case TypeCode.String:
                    return ConstantValue<String>.NullValue;
                case TypeCode.UInt16:
                    return ConstantValue<UInt16>.NullValue;
                case TypeCode.UInt32:
                    return ConstantValue<UInt32>.NullValue;
                case TypeCode.UInt64:
                    return ConstantValue<UInt64>.NullValue;
            }
            throw ExpressionUtility.CreateExceptionForShouldNotBeHere();
        }

        /// <summary>
        /// Create a null value-type-value object by a specified type.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <returns>A null value-type-value object.</returns>
        public static ITypeValue GetNullValue(Type type)
        {
            if (null == type)
            {
                throw new ArgumentNullException();
            }

            TypeCode typeCode = Type.GetTypeCode(type);
            if (typeCode != TypeCode.Object)
            {
                return GetNullValue(typeCode);
            }
            return (ITypeValue)Activator.CreateInstance(typeof(ConstantValue<>).MakeGenericType(type));
        }

        /// <summary>
        /// Create a value-type-value object by an object value.
        /// </summary>
        /// <param name="value">The object value.</param>
        /// <returns>A value-type-value object according to the object value.</returns>
        public static ITypeValue ToExpressionValue(Object value)
        {
            if (value == null)
            {
                throw new ArgumentNullException();
            }
            Type type = value.GetType();
            switch (Type.GetTypeCode(type))
            {
                case TypeCode.Boolean:
                    return new ConstantValue<Boolean>((Boolean)value);
                case TypeCode.Byte:
                    return new ConstantValue<Byte>((Byte)value);
                case TypeCode.Char:
                    return new ConstantValue<Char>((Char)value);
                case TypeCode.DateTime:
                    return new ConstantValue<DateTime>((DateTime)value);
                case TypeCode.Decimal:
                    return new ConstantValue<Decimal>((Decimal)value);
                case TypeCode.Double:
                    return new ConstantValue<Double>((Double)value);
                case TypeCode.Int16:
                    return new ConstantValue<Int16>((Int16)value);
                case TypeCode.Int32:
                    return new ConstantValue<Int32>((Int32)value);
                case TypeCode.Int64:
                    return new ConstantValue<Int64>((Int64)value);
                case TypeCode.SByte:
                    return new ConstantValue<SByte>((SByte)value);
                case TypeCode.Single:
                    return new ConstantValue<Single>((Single)value);
                case TypeCode.String:
                    return new ConstantValue<String>((String)value);
                case TypeCode.UInt16:
                    return new ConstantValue<UInt16>((UInt16)value);
                case TypeCode.UInt32:
                    return new ConstantValue<UInt32>((UInt32)value);
                case TypeCode.UInt64:
                    return new ConstantValue<UInt64>((UInt64)value);
                default:
                    return (ITypeValue)Activator.CreateInstance(typeof(ConstantValue<>).MakeGenericType(type), value);
            }
        }

        #endregion Create Value-Type-Value
    }
}
