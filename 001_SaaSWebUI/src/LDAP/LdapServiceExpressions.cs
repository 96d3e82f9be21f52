/*
 * Evaluates directory field expressions against one LDAP search result entry and converts raw
 * attribute values into field values. EvaluateDirectoryExpression parses the expression and
 * resolves each field reference through DirectoryFieldResolver and GetDirectoryValue. It evaluates
 * the tree with a CustomFunctionEval wrapped around the default function evaluator. Calls to
 * ParseDN, DN and ConcatLdapAttributes are caught by that wrapper, which evaluates their arguments
 * and raises a FunctionEval event. The subscriber finds the public static method of the same name
 * in this class and invokes it, and that method answers by setting Result on the event arguments.
 * All other functions are passed to the wrapped evaluator.
 */
using DataLayer;
using MetaDataDefinition;
using SaaS.Shared;
using System;
using System.DirectoryServices.Protocols;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace SaaS.WebUI.src.LDAP
{
    using MetaDataDefinition.Revisions.R1;
    using MetaDataDefinition.Revisions.R1.ReadOnly;
    using SaaS.WebUI.Context;
    using System.Globalization;

    /// <summary>
    /// Returns results of LDAP expressions.
    /// </summary>
    public static class LdapServiceExpressions
    {
        #region Constants

        /// <summary>
        /// Function names routed to this class; each must match the name of a public static method
        /// below, because the method is found by reflection.
        /// </summary>
        public const string LdapFunctionParseDN = "ParseDN";
        public const string LdapFunctionDN = "DN";
        public const string LdapFunctionConcatLdapAttributes = "ConcatLdapAttributes";
        /// <summary>
        /// Matches an attribute type and its equals sign, with any commas before it, so the text
        /// between two matches is one RDN value.
        /// </summary>
        public const string LdapParseDNRegex = @",*([A-Za-z][A-Za-z0-9-]*)=";

        public static string[] LdapFunctionNames = { LdapFunctionParseDN, LdapFunctionDN, LdapFunctionConcatLdapAttributes };

        #endregion

        /// <summary>
        /// Parses directoryExpr with undefined functions allowed and detailed validation off, so
        /// the LDAP functions get past the parser; a parse error throws ArgumentException. Field
        /// references are resolved against ldapEntry, and every one is converted with the same
        /// fieldDataType. The connection lives only for the evaluation and is disposed before the
        /// result reaches the caller.
        /// </summary>
        public static object EvaluateDirectoryExpression(DataLayer.ISessionContext sessionContext, string directoryExpr, SearchResultEntry ldapEntry, DBDataType fieldDataType, bool isOpenLdap)
        {
            var eStatus = new CustomFunctionParserStatus(sessionContext, null);
            eStatus.functionEvalContext = ExpressionFunction.EvalContext.LDAP;
            eStatus.doDetailedValidation = false;
            var expMeta = ExpressionParser2.ParseExpression(directoryExpr, eStatus);
            var ctx = ContextConverter.Convert(System.Web.HttpContext.Current);

            if (!eStatus.Ok())
            {
                throw new ArgumentException(S._S("Invalid directory field expression: {0}", ctx, directoryExpr));
            }

            var fieldResolver = new DirectoryFieldResolver(ldapEntry, fieldDataType, isOpenLdap);

            using (var conn = new Connection(sessionContext))
            {
                var ec = new DataLayer.ExpressionEvalContext(expMeta.FieldRefs.ToList(), fieldResolver, null, null, sessionContext, conn, false, null);

                /* Setup custom function handlers */
                var funcEval = new CustomFunctionEval(ec.FunctionEval);
                // Wraps the default evaluator so ordinary functions keep working and only the LDAP
                // names are diverted.
                ec.FunctionEval = funcEval;

                funcEval.FunctionEval += (sender, e) =>
                    {
                        // The function name is used as the method name. Only names in
                        // LdapFunctionNames reach this handler, so it resolves to ParseDN, DN or
                        // ConcatLdapAttributes. Reflection wraps exceptions thrown by the handler
                        // in TargetInvocationException, which OnCustomFunctionEval unpacks.
                        var method = typeof(LdapServiceExpressions).GetMethod(e.Function.FunctionName);

                        if (method == null)
                        {
                            throw new Exception(S._S("Implementation of the \"{0}\" function was not found.", ctx, e.Function.FunctionName));
                        }

                        method.Invoke(null, new object[] { sender, e });
                    };

                return ExpressionEval.GetNodeValue(expMeta.Tree, ec);
            }
        }

        /// <summary>
        /// Joins every string value of the attribute named by the first argument. The optional
        /// second argument is the delimiter, a comma by default, and each value after the first is
        /// preceded by the delimiter and a space. Example: values a, b and c with no delimiter give
        /// "a, b, c". The result is null when no name is given, when the record is not a directory
        /// entry, or when the attribute lookup gives null.
        /// </summary>
        public static void ConcatLdapAttributes(object sender, CustomFunctionEval.CustomFunctionEventArgs e)
        {
            // Setting Result marks the call handled, so every path below counts as handled even
            // when it yields null.
            e.Result = null;

            if (e.Arguments.Length == 0 || e.Arguments[0] == null)
            {
                return;
            }

            var attributeName = e.Arguments[0].ToString();
            var delimiter = e.Arguments.Length > 1 ? e.Arguments[1] : ",";
            var fieldResolver = e.EvalContext.ThisRecord as DirectoryFieldResolver;

            if (fieldResolver != null)
            {
                var attribute = fieldResolver.GetAttribute(attributeName);
                if (attribute != null)
                {
                    var values = attribute.GetValues(typeof(string));
                    if (values == null)
                    {
                        e.Result = null;
                    }

                    var result = new StringBuilder();
                    values.ToList().ForEach(v =>
                    {
                        if (result.Length != 0)
                        {
                            result.Append(delimiter);
                        }
                        result.AppendFormat(result.Length != 0 ? " {0}" : "{0}", v);
                    });

                    e.Result = result.ToString();
                }
            }
        }

        /// <summary>
        /// ParseDN(dn, position) returns the RDN value at the zero-based position of the given
        /// distinguished name. A missing or non-numeric position gives back the whole name, and a
        /// null name becomes an empty string.
        /// </summary>
        public static void ParseDN(object sender, CustomFunctionEval.CustomFunctionEventArgs e)
        {
            int position;

            if (e.Arguments.Length < 2 || !int.TryParse(Convert.ToString(e.Arguments[1]), out position))
            {
                position = -1;
            }

            var distinguishedName = e.Arguments.Length < 1 || e.Arguments[0] == null ? string.Empty : e.Arguments[0].ToString();

            e.Result = GetDistinguishedNamePart(distinguishedName, position);
        }

        /// <summary>
        /// DN(position) applies the same extraction to the current entry's own distinguished name.
        /// When the record is not a directory entry, Result is never set, so the call ends as
        /// "Custom function not found".
        /// </summary>
        public static void DN(object sender, CustomFunctionEval.CustomFunctionEventArgs e)
        {
            int position;

            if (e.Arguments.Length == 0 || !int.TryParse(Convert.ToString(e.Arguments[0]), out position))
            {
                position = -1;
            }

            var fieldResolver = e.EvalContext.ThisRecord as DirectoryFieldResolver;
            if (fieldResolver != null)
            {
                e.Result = GetDistinguishedNamePart(fieldResolver.GetDistinguishedName(), position);
            }
        }

        /// <summary>
        /// Returns only the first value of the attribute, or null when the attribute is missing or
        /// has no value; a null entry throws.
        /// </summary>
        public static object GetDirectoryValue(string directoryProperty, SearchResultEntry ldapEntry, DBDataType fieldDataType, bool isOpenLdap)
        {
            if (ldapEntry == null)
            {
                throw new ArgumentNullException("ldapEntry", "Ldap entry is required.");
            }

            // If the property doesn't exist or there is no value associated with the property,
            // simply return null.
            if (!ldapEntry.Attributes.Contains(directoryProperty) || ldapEntry.Attributes[directoryProperty] == null)
            {
                return null;
            }

            object value = ldapEntry.Attributes[directoryProperty][0];

            if (fieldDataType == DBDataType.DateTime || fieldDataType == DBDataType.HBDateTime || fieldDataType == DBDataType.HBLocalDate)
            {
                // Non-OpenLDAP dates arrive either as Windows file time numbers (100-nanosecond
                // ticks since 1601 UTC), which become UTC DateTime values, or as generalized-time
                // strings ending in ".0Z". The numbers 0 and long.MaxValue become null, while -1
                // and any other text are returned unchanged.
                if (!isOpenLdap) // AD case
                {
                    IConvertible convertible = value as IConvertible;
                    long dateNum = -1;
                    if (convertible != null && long.TryParse(value.ToString(), out dateNum) && dateNum != -1)
                    {
                        if (dateNum != 0 && dateNum != long.MaxValue)
                        {
                            value = DateTime.FromFileTimeUtc(dateNum);
                        }
                        else
                        {
                            value = null;
                        }
                    }
                    else
                    {
                        if (value.ToString().EndsWith(".0Z"))
                        {
                            string format = "yyyyMMddHHmmss.0Z"; //20181022201209.0Z
                            value = DateTime.ParseExact(value.ToString(), format, CultureInfo.InvariantCulture);
                        }
                    }                    
                }
                

                // For other LDAP servers (Novell eDirectory, OpenLDAP) no special processing is needed.
            }

            // If a value is a byte array and the fieldDataType is a string, try to convert
            // it to a GUID formatted string.  This supports accounts which are of LdapType Cn,
            // which return binary data for property mappings corresponding to an LDAP GUID.
            if (value is byte[] && DBDataTypeConversion.IsStringType(fieldDataType))
            {
                var bytevalue = (byte[])value;
                // Only 16-byte values, the size of a GUID, are converted; other lengths stay byte
                // arrays. The Guid(byte[]) constructor reads the first three groups little-endian,
                // and "N" formats 32 hex digits without hyphens.
                if (bytevalue.Length == 16)
                {
                    var guidValue = new Guid(bytevalue);
                    value = guidValue.ToString("N");
                }
            }

            return value;
        }

        /// <summary>
        /// Returns the value of the RDN at the given position, counting from 0. Example: in
        /// "CN=Admins,OU=Sales,DC=corp", position 0 matches "CN=" and stops before ",OU=", giving
        /// "Admins", and position 1 gives "Sales". An empty name or negative position returns the
        /// name as given; a position past the last match returns the unescaped whole name.
        /// </summary>
        private static object GetDistinguishedNamePart(string distinguishedName, int position)
        {
            if (String.IsNullOrEmpty(distinguishedName) || position < 0)
            {
                return distinguishedName;
            }

            // Removes backslash escapes before matching, so an escaped character is matched as
            // itself.
            distinguishedName = Regex.Unescape(distinguishedName);
            Regex regEx = new Regex(LdapParseDNRegex, RegexOptions.Multiline);
            var matches = regEx.Matches(distinguishedName);

            if (position >= matches.Count)
            {
                return distinguishedName;
            }

            var firstIndex = matches[position].Index + matches[position].Length;
            var nextIndex = matches.Count > position + 1 ? matches[position + 1].Index : distinguishedName.Length;
            var fieldLength = nextIndex - firstIndex;

            return distinguishedName.Substring(firstIndex, fieldLength);
        }

        #region Custom function eval

        /// <summary>
        /// Field resolver over one search result entry: each field reference is read as an
        /// attribute name through GetDirectoryValue. The custom functions also get the raw entry
        /// from it, recognising it by type on ThisRecord. SQL translation and string lookup throw
        /// NotSupportedException.
        /// </summary>
        private class DirectoryFieldResolver : IFieldResolver
        {
            private SearchResultEntry ldapEntry;
            private DBDataType fieldDataType;
            private bool isOpenLdap;

            #region Constructor

            public DirectoryFieldResolver(SearchResultEntry ldapEntry, DBDataType fieldDataType, bool isOpenLdap)
            {
                this.ldapEntry = ldapEntry;
                this.fieldDataType = fieldDataType;
                this.isOpenLdap = isOpenLdap;
            }

            #endregion

            public string GetDistinguishedName()
            {
                return ldapEntry.DistinguishedName;
            }

            public DirectoryAttribute GetAttribute(string name)
            {
                return ldapEntry.Attributes[name];
            }

            #region IFieldResolver implementation

            public object GetValue(string fieldRef, ExpressionEvals expressionEvals)
            {
                return GetDirectoryValue(fieldRef, ldapEntry, fieldDataType, isOpenLdap);
            }

            public System.Linq.Expressions.Expression ToSQLExpression(string fieldRef, System.Linq.Expressions.ParameterExpression lambdaParam)
            {
                throw new NotSupportedException();
            }

            public string GetStringValue(string fieldRef, ExpressionEvals expressionEvals)
            {
                throw new NotSupportedException();
            }

            public string TableKey
            {
                get { return "LDAP"; }
            }

            public string Id
            {
                get { return null; }
            }

            public IFieldMetaData GetFieldMetaData(string fieldRef)
            {
                return null;
            }

            #endregion
        }

        /// <summary>
        /// Parser status that accepts function names it does not define, which lets ParseDN, DN and
        /// ConcatLdapAttributes through parsing.
        /// </summary>
        private class CustomFunctionParserStatus : DataLayer.ExpressionStatus.Status
        {
            public CustomFunctionParserStatus(DataLayer.ISessionContext icontext, string itableRef)
                : base(icontext, itableRef, null, null, null)
            {
            }

            public override bool AllowUndefinedFunctions
            {
                get { return true; }
            }
        }

        /// <summary>
        /// Decorator over IFunctionEval: names in LdapFunctionNames are evaluated here by raising
        /// FunctionEval. All other functions, and the null and database-value checks, go to the
        /// wrapped evaluator.
        /// </summary>
        public class CustomFunctionEval : IFunctionEval
        {
            #region private members
            private IFunctionEval functionEvalImpl;
            private delegate object CustomFunctionHandler(ExpressionMetaData.FunctionNode fn, object[] args, IExpressionEvalContext ec);
            #endregion

            #region constructor
            public CustomFunctionEval(IFunctionEval functionEval)
            {
                this.functionEvalImpl = functionEval;
            }
            #endregion

            #region events
            public event EventHandler<CustomFunctionEventArgs> FunctionEval;
            #endregion

            #region IFunctionEval Members
            object IFunctionEval.EvalFunction(ExpressionMetaData.FunctionNode fn, IExpressionEvalContext ec, ExpressionEvals expressionEvals)
            {
                if (!LdapFunctionNames.Contains(fn.FunctionName))
                {
                    return functionEvalImpl.EvalFunction(fn, ec, expressionEvals);
                }
                else
                {
                    // All arguments are evaluated eagerly and in order, with the session's default
                    // currency supplied, before any handler runs.
                    object[] myArgs = new object[fn.Arguments.Count];
                    for (int i = 0, cnt = fn.Arguments.Count; i < cnt; ++i)
                        myArgs[i] = ExpressionEval.GetNodeValue(fn.Arguments[i], ec, () => CurrencyController.DefaultCurrencyDelegate(ec.SessionContext), expressionEvals);

                    return OnCustomFunctionEval(fn, myArgs, ec);
                }
            }

            bool IFunctionEval.ValueIsNull(object value)
            {
                return functionEvalImpl.ValueIsNull(value);
            }

            object IFunctionEval.FetchIfDBValue(object value)
            {
                return functionEvalImpl.FetchIfDBValue(value);
            }
            #endregion

            /// <summary>
            /// Returns null when nothing subscribes. An IndexOutOfRangeException from a handler,
            /// thrown directly or wrapped by reflection, becomes an argument-processing error that
            /// keeps the original as its inner exception; other exceptions propagate as they are.
            /// If no handler set Result, an ArgumentException reports the function as not found.
            /// </summary>
            private object OnCustomFunctionEval(ExpressionMetaData.FunctionNode fn, object[] args, IExpressionEvalContext ec)
            {
                var ctx = ContextConverter.Convert(System.Web.HttpContext.Current);
                if (FunctionEval != null)
                {
                    var fe = new CustomFunctionEventArgs(fn, args, ec);
                    try
                    {
                        FunctionEval(this, fe);
                    }
                    catch (IndexOutOfRangeException ioe)
                    {
                        throw new Exception(S._S("Error during processing arguments for custom function: {0}", ctx, fn.FunctionName), ioe);
                    }
                    catch (TargetInvocationException tie)
                    {
                        if (tie.InnerException is IndexOutOfRangeException)
                        {
                            throw new Exception(S._S("Error during processing arguments for custom function: {0}", ctx, fn.FunctionName), tie.InnerException);
                        }
                        throw;
                    }
                    if (!fe.Handled)
                    {
                        throw new ArgumentException(S._S("Custom function not found: {0}", ctx, fn.FunctionName));
                    }

                    return fe.Result;
                }

                return null;
            }

            public class CustomFunctionEventArgs : EventArgs
            {
                #region private members
                object result;
                #endregion

                #region constructor
                public CustomFunctionEventArgs(IFunctionNode functionNode, object[] args, IExpressionEvalContext ec)
                {
                    Function = functionNode;
                    Arguments = args;
                    EvalContext = ec;
                    Handled = false;
                }
                #endregion

                #region properties
                public IFunctionNode Function { get; private set; }
                public object[] Arguments { get; private set; }
                public IExpressionEvalContext EvalContext { get; private set; }
                public bool Handled { get; private set; }
                /// <summary>
                /// Assigning Result, even null, is what marks the event handled.
                /// </summary>
                public object Result { get { return result; } set { result = value; Handled = true; } }
                #endregion
            }
        }

        #endregion
    }
}
