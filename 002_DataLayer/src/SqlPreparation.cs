/*
 * Holds the pieces of parameterised SQL text. SQLText is an ordered list of SQLToken items, each
 * either literal text or a placeholder carrying a parameter value, a Guid marker or a subquery,
 * and SQLParameter pairs a name with a value. SQLText.ToString writes text as is and numbers each
 * non-text token @p0, @p1 in order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Microsoft.Data.SqlClient;

namespace DataLayer
{
    #region SQLParameter

    internal class SQLParameter
    {
        public string Name = string.Empty;
        public object Value;

        /// <summary>
        /// A MemberExpression goes through ExpressionConversion.GetMemberExpressionValue; any other
        /// Value, null included, is returned unchanged.
        /// </summary>
        public object GetValue()
        {
            if (Value is MemberExpression)
            {
                return ExpressionConversion.GetMemberExpressionValue((MemberExpression)Value);
            }
            return Value;
        }
    }

    #endregion

    #region SQLToken
    public class SQLToken
    {
        public string Text;
        public object Parameter;
        public Guid? Unique;
        public Query Subquery;
        public bool IsText { get { return Parameter == null && Unique == null && Subquery == null; } }
        public bool IsCalculatedFieldExpression;
        public bool IsTableColumnRef
        {
            get
            {
                // Non-text tokens never count as column references; text counts when it contains a
                // dot, e.g. "t.Name".
                return IsText ? Text.Contains('.') : false;
            }
        }
    }
    #endregion

    #region SQLText

    public class SQLText : List<SQLToken>
    {
        internal SQLText() { }

        internal SQLText(string text)
        {
            Add(new SQLToken() { Text = text });
        }

        internal SQLText(SQLText lst) : base(lst) { }

        internal SQLText(List<SQLToken> lst) : base(lst) {}

        internal void AddText(string text)
        {
            Add(new SQLToken() { Text = text });
        }

        internal void AddParameter(object value)
        {
            Add(new SQLToken() { Parameter = value });
        }

        internal void AddList(List<SQLToken> sql)
        {
            AddRange(sql);
        }

        /// <summary>
        /// Returns the Guid so AddUniqueReference can later add a token sharing it.
        /// </summary>
        internal Guid AddUnique()
        {
            Guid unique = Guid.NewGuid();
            Add(new SQLToken() { Unique = unique });
            return unique;
        }

        internal void AddUniqueReference(Guid unique)
        {
            Add(new SQLToken() { Unique = unique });
        }

        internal void AddSubquery(Query q)
        {
            Add(new SQLToken() { Subquery = q });
        }

        public override string ToString()
        {
            // i is local to each call, so numbering restarts at 0; e.g. "a=", parameter, " or b=",
            // subquery gives "a=@p0 or b=@p1".
            int i = 0;
            return string.Join(string.Empty, this.Select(t => t.IsText ? t.Text : "@p" + i++).ToArray());
        }
    }

    #endregion
}
