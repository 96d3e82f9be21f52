/*
 * Holds a generic Clone helper for expression nodes and a fixed catalogue of operator metadata.
 * OpInfo keeps two static tables, one keyed by BinaryOp and one by UnaryOp, and its static
 * constructor fills both once. Callers query the tables through the TryGetOpInfo overloads and
 * read precedence, associativity, symbol text and a display name from the result. Only the static
 * constructor creates OpInfo instances or changes the tables, so the data is fixed after type
 * initialization.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using static MetaDataDefinition.Revisions.R1.ExpressionMetaData;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace DataLayer.Expressions
{
    public static class ExpressionExtensions
    {
        /// <summary>
        /// Returns null for a null argument instead of calling Clone. Otherwise the object from
        /// ICloneable.Clone is cast back to T, which throws InvalidCastException if that object is
        /// not a T.
        /// </summary>
        public static T Clone<T>(this T t) where T : class, ICloneable, IExpressionNode
        {
            return t != null ? (T)((ICloneable)t).Clone() : null;
        }

        /// <summary>
        /// Describes one operator: its source symbol (Image), readable name, precedence rank and
        /// associativity.
        /// </summary>
        public class OpInfo
        {
            /// <summary>
            /// Nonassociative is given to every unary operator and to the membership, temporal,
            /// comparison and emptiness operators. Left is given to the arithmetic, shift, bitwise,
            /// logical, coalescing and Struct entries.
            /// </summary>
            public enum AssociativityKind
            {
                Left,
                Right,
                Nonassociative

            }

            private readonly int _precedence;
            private readonly AssociativityKind _associativity;
            private readonly string _name;
            private readonly string _image;


            /// <summary>
            /// Separate tables for binary and unary operators let the same symbol appear in both
            /// without a key clash, as "-" does for Subtract and Minus.
            /// </summary>
            private static readonly Dictionary<BinaryOp,OpInfo> _binaryPrecedence = new Dictionary<BinaryOp, OpInfo>();
            private static readonly Dictionary<UnaryOp,OpInfo> _unaryPrecedence = new Dictionary<UnaryOp, OpInfo>();
            public int Precedence
            {
                get
                {
                    return _precedence;
                }
            }

            public AssociativityKind Associativity
            {
                get
                {
                    return _associativity;
                }
            }

            public string Image
            {
                get
                {
                    return _image;
                }
            }

            public string Name
            {
                get
                {
                    return _name;
                }
            }

            /// <summary>
            /// Builds a display string from the name and symbol, with the symbol wrapped in an HTML
            /// code tag; for BinaryOp.Add it yields "addition operator
            /// (&lt;code&gt;+&lt;/code&gt;)".
            /// </summary>
            public string Reference
            {
                get
                {
                    return String.Format("{0} operator (<code>{1}</code>)", _name, _image);
                }
            }

            /// <summary>
            /// Returns false and sets opInfo to null when the operator has no entry in the table.
            /// </summary>
            public static bool TryGetOpInfo(BinaryOp op, out OpInfo opInfo)
            {
                return _binaryPrecedence.TryGetValue(op, out opInfo);
            }

            public static bool TryGetOpInfo(UnaryOp op, out OpInfo opInfo)
            {
                return _unaryPrecedence.TryGetValue(op, out opInfo);
            }

            /// <summary>
            /// Has default private access, so only the static constructor below creates instances.
            /// </summary>
            OpInfo(string image, string name,int precedence,AssociativityKind associativity)
            {
                _precedence = precedence;
                _associativity = associativity;
                _image = image;
                _name = name;
            }


            /// <summary>
            /// Runs once before the first use of OpInfo. Dictionary.Add throws on a repeated key,
            /// so listing an operator twice makes type initialization fail, and every later use of
            /// OpInfo then throws TypeInitializationException.
            /// </summary>
            static OpInfo()
            {
                // All three unary operators share rank 14, the highest value in either table.
                _unaryPrecedence.Add(UnaryOp.Not,new OpInfo("!","not",14, AssociativityKind.Nonassociative));
                _unaryPrecedence.Add(UnaryOp.Minus, new OpInfo("-", "minus", 14, AssociativityKind.Nonassociative));
                _unaryPrecedence.Add(UnaryOp.BitwiseComplement, new OpInfo("~", "bitwise complement", 14, AssociativityKind.Nonassociative));
                
                // Ranks fall from 13 for membership and temporal comparisons, through
                // multiplicative 12, additive 11, shifts 10 and relational 9, down to 2 for
                // Struct. Operators grouped together share one rank.
                _binaryPrecedence.Add(BinaryOp.DoesContain,new OpInfo("in","membership",13,AssociativityKind.Nonassociative));
                _binaryPrecedence.Add(BinaryOp.DoesNotContain, new OpInfo("not in", "non-membership", 13, AssociativityKind.Nonassociative));
                _binaryPrecedence.Add(BinaryOp.During, new OpInfo("during", "during", 13, AssociativityKind.Nonassociative));
                _binaryPrecedence.Add(BinaryOp.NotDuring, new OpInfo("not during", "not during", 13, AssociativityKind.Nonassociative));
                _binaryPrecedence.Add(BinaryOp.Before, new OpInfo("before", "before", 13, AssociativityKind.Nonassociative));
                _binaryPrecedence.Add(BinaryOp.NotBefore, new OpInfo("not before", "not before", 13, AssociativityKind.Nonassociative));
                _binaryPrecedence.Add(BinaryOp.After, new OpInfo("after", "after", 13, AssociativityKind.Nonassociative));
                _binaryPrecedence.Add(BinaryOp.NotAfter, new OpInfo("not after", "not after", 13, AssociativityKind.Nonassociative));

            	_binaryPrecedence.Add(BinaryOp.Divide, new OpInfo("/", "division", 12 , AssociativityKind.Left));
            	_binaryPrecedence.Add(BinaryOp.Modulus, new OpInfo("%", "modulus", 12, AssociativityKind.Left));
            	_binaryPrecedence.Add(BinaryOp.Multiply, new OpInfo("*", "multiplication", 12, AssociativityKind.Left));

            	_binaryPrecedence.Add(BinaryOp.Add, new OpInfo("+", "addition", 11, AssociativityKind.Left));
            	_binaryPrecedence.Add(BinaryOp.Subtract, new OpInfo("-", "subtraction", 11, AssociativityKind.Left));

                _binaryPrecedence.Add(BinaryOp.LeftShift, new OpInfo("<<", "left shift", 10, AssociativityKind.Left));
                _binaryPrecedence.Add(BinaryOp.RightShift, new OpInfo(">>", "right shift", 10, AssociativityKind.Left));

                _binaryPrecedence.Add(BinaryOp.Equals, new OpInfo("==", "equals", 9, AssociativityKind.Nonassociative));
                _binaryPrecedence.Add(BinaryOp.NotEquals, new OpInfo("!=", "not equals", 9, AssociativityKind.Nonassociative));
                _binaryPrecedence.Add(BinaryOp.LessThan, new OpInfo("<", "less than", 9, AssociativityKind.Nonassociative));
                _binaryPrecedence.Add(BinaryOp.LessThanOrEqual, new OpInfo("<=", "less than or equal to", 9, AssociativityKind.Nonassociative));
                _binaryPrecedence.Add(BinaryOp.GreaterThan, new OpInfo(">", "greater than", 9, AssociativityKind.Nonassociative));
                _binaryPrecedence.Add(BinaryOp.GreaterThanOrEqual, new OpInfo(">=", "greater than or equal to", 9, AssociativityKind.Nonassociative));
                _binaryPrecedence.Add(BinaryOp.IsEmpty, new OpInfo("is empty", "is empty", 9, AssociativityKind.Nonassociative));
                _binaryPrecedence.Add(BinaryOp.IsNotEmpty, new OpInfo("is not empty", "is not empty", 9, AssociativityKind.Nonassociative));
                _binaryPrecedence.Add(BinaryOp.Contains, new OpInfo("contains", "contains", 9, AssociativityKind.Nonassociative));
                _binaryPrecedence.Add(BinaryOp.NotContains, new OpInfo("not contains", "not contains", 9, AssociativityKind.Nonassociative));

                // Bitwise and, or and exclusive or each get their own rank: 8, 7 and 6. The
                // logical and and or below do the same with 5 and 4.
                _binaryPrecedence.Add(BinaryOp.BitwiseAnd, new OpInfo("&", "bitwise and", 8, AssociativityKind.Left));
                _binaryPrecedence.Add(BinaryOp.BitwiseOr, new OpInfo("|", "bitwise or", 7, AssociativityKind.Left));
                _binaryPrecedence.Add(BinaryOp.BitwiseXor, new OpInfo("^", "bitwise exclusive or", 6, AssociativityKind.Left));


                _binaryPrecedence.Add(BinaryOp.And, new OpInfo("&&","and", 5, AssociativityKind.Left));
                _binaryPrecedence.Add(BinaryOp.Or, new OpInfo("||", "or", 4, AssociativityKind.Left));

                _binaryPrecedence.Add(BinaryOp.NullCoalesce,new OpInfo("??","null coalescing",3,AssociativityKind.Left));
                _binaryPrecedence.Add(BinaryOp.Struct,new OpInfo("constrains","contrains",2,AssociativityKind.Left));
            }
                                                            
        }
    }
}
