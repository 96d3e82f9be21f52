/*
 * Resolves field references in expressions against the data of one email. A field can be read only
 * if IEmailData declares it as a string property marked with ExpressionFunctionFieldAttribute, and
 * that attribute's ResultType decides how the raw text is parsed. GetValue, GetStringValue and
 * ToSQLExpression all pass through GetEmailFieldValue, which reads the raw text through the email
 * data's indexer and converts it. Email fields carry no business-object metadata, so
 * GetFieldMetaData returns null.
 */
using DataLayer.Email.Interfaces;
using DataLayer.Expressions;
using DataLayer.Extensions;
using DataLayer.Utility;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace DataLayer.Email
{
    public class EmailFieldResolver : IFieldResolver
    {
        private readonly IEmailData _emailData;

        /// <summary>
        /// Static, so every resolver instance shares it; it is filled on the first read of
        /// SupportedEmailFieldPropertyInfos and reused after that.
        /// </summary>
        private static IList<PropertyInfo> _fieldPropertyInfoCache;

        /// <summary>
        /// Constructor for the EmailFieldResolver
        /// </summary>
        /// <param name="emailData"></param>
        public EmailFieldResolver(IEmailData emailData)
        {
            _emailData = emailData ?? throw new ArgumentNullException(nameof(emailData));
        }

        /// <summary>
        /// Returns the properties that have been decorated with ExpressionFunctionFieldAttribute
        /// </summary>
        public static IList<PropertyInfo> SupportedEmailFieldPropertyInfos
        {
            get 
            { 
                if (_fieldPropertyInfoCache == null)
                {
                    // Only properties declared on IEmailData itself are scanned, and the attribute
                    // is what makes a property addressable by name.
                    _fieldPropertyInfoCache = typeof(IEmailData).GetProperties().Where(p => p.IsDefined(typeof(ExpressionFunctionFieldAttribute))).ToList(); 
                }
                return _fieldPropertyInfoCache;
            }
        }

        /// <summary>
        /// Returns the email field's value converted to the field's result type
        /// </summary>
        /// <param name="fieldName">Email data field name</param>
        public virtual object GetEmailFieldValue(string fieldName)
        {
            Type resultType = GetResultType(fieldName);
            // A missing value is read as the empty string, which the parsers below turn into their
            // default values.
            string rawValue = this._emailData[fieldName] ?? "";
            if (resultType == typeof(string))
            {
                return rawValue ?? "";
            }
            else if (resultType == typeof(DateTime))
            {
                // A failed parse is not an error: the out value keeps its default, so empty or
                // unparsable text yields DateTime.MinValue.
                DateTime.TryParse(rawValue, out DateTime responseResult);
                return responseResult;
            }
            else if (resultType == typeof(int))
            {
                // Example: "abc" or an empty string gives 0, and text outside the int range also
                // fails and gives 0.
                int.TryParse(rawValue, out int responseResult);
                return responseResult;
            }
            else if (resultType == typeof(bool))
            {
                // bool.TryParse accepts only true/false text, ignoring case, so "yes" or "1" gives
                // false.
                bool.TryParse(rawValue, out bool responseResult);
                return responseResult;
            }
            // Reached when the attribute names a result type other than string, DateTime, int or
            // bool.
            throw new NotSupportedException($"Email field property result type is not supported (fieldName = '{fieldName}', Type = '{resultType.Name}').");
        }

        /// <summary>
        /// Determines the resulting type of the field name
        /// </summary>
        /// <param name="fieldName">Email field name</param>
        /// <returns></returns>
        private static Type GetResultType(string fieldName)
        {
            // The name is matched case-sensitively against property names, and an unknown name
            // throws here, before the email data is read.
            PropertyInfo pi = SupportedEmailFieldPropertyInfos.SingleOrDefault(x => x.Name == fieldName);
            if (pi == null)
            {
                throw new NullReferenceException($"Email field property not supported ('{fieldName}').");
            }

            // The raw data is text, so a marked property of any other type cannot be converted and
            // is rejected.
            if (pi.PropertyType != typeof(string))
            {
                throw new NotSupportedException($"Email field property source type not supported (fieldName = '{fieldName}', Type = '{pi.PropertyType.Name}').");
            }

            ExpressionFunctionFieldAttribute eee = pi.GetCustomAttribute<ExpressionFunctionFieldAttribute>();
            return eee.ResultType;
        }

        public Expression ToSQLExpression(string fieldRef, ParameterExpression lambdaParam)
        {
            // The lambda parameter is not used: the field is evaluated now and embedded as a
            // constant, so the expression carries this email's value instead of reading a column.
            return Expression.Constant(GetValue(fieldRef));
        }

        public object GetValue(string fieldRef, ExpressionEvals expressionEvals = null)
        {
            return GetEmailFieldValue(fieldRef);
        }

        public string GetStringValue(string fieldRef, ExpressionEvals expressionEvals = null)
        {
            // Convert.ToString formats DateTime and number results with the current culture.
            return Convert.ToString(GetValue(fieldRef, expressionEvals));
        }

        /// <summary>
        /// Generates a new GUID, as a string
        /// </summary>
        public string TableKey
        {
            get
            { 
                // Each read calls ODB.NewGuid again, so a caller that needs one stable key must
                // read it once and keep it.
                return ODB.NewGuid();
            }
        }

        /// <summary>
        /// The resolver id
        /// </summary>
        public string Id
        {
            get;
        }

        // the fields of a mail are no business object's fields
        public IFieldMetaData GetFieldMetaData(string fieldRef)
        {
            return null;
        }
    }
}
