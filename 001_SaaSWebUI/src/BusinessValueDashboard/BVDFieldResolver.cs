/*
 * Supplies field values to the expression evaluator by delegating to an IBVDValueResolver. A
 * reference whose first dot-separated part is "Baseline", in any case, and which has exactly one
 * more part is read through GetBaselineValue. Any other reference is passed whole to
 * GetParamValue, together with the data period set by SetCurrentDataPeriod. SQL translation,
 * string values, Id and field metadata all return null.
 */
#region

using System;
using System.Collections.Generic;
using DataLayer;
using HEAT.ServiceCatalog.Internal;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using System.Linq.Expressions;

#endregion

namespace SaaS.WebUI.BusinessValueDashboard
{

    public class BVDFieldResolver : IFieldResolver
    {
        readonly DynamicTable m_dt;

        string m_CurrentdataPeriodItem = null;
        List<BVDParameterItemWithSampleValues> m_ConfigParameterItems;
        IBVDValueResolver m_resolver;
        private const string Baseline = "Baseline";
        private string m_strRecId;

        /// <summary>
        /// Keeps the resolver that values come from, the parameter configuration, and the table
        /// whose name TableKey reports.
        /// </summary>
        public BVDFieldResolver(
            IBVDValueResolver resolver,
            List<BVDParameterItemWithSampleValues> configuration,
            DynamicTable dt, ISessionContext sc, IConnection conn)
        {
            m_resolver = resolver;
            m_dt = dt;
            m_ConfigParameterItems = configuration;
        }

        #region IFieldResolver Members

        public Expression ToSQLExpression(string fieldRef, ParameterExpression lambdaParam)
        {
            return null;
        }

        public string GetStringValue(string fieldRef, ExpressionEvals expressionEvals = null)
        {
            return null;
        }

        /// <summary>
        /// For example, "Baseline.Savings" calls GetBaselineValue("Savings"), and "Savings" calls
        /// GetParamValue("Savings", current period). "Baseline" on its own or "baseline.a.b" counts
        /// as a baseline reference but does not have two parts, so it yields null. A null fieldRef
        /// throws when Split is called.
        /// </summary>
        public object GetValue(string fieldRef, ExpressionEvals expressionEvals = null)
        {
            object value = null;
            if (this.IsBaselineField(fieldRef))
            {
                string[] fieldRefName = fieldRef.Split('.');
                if (fieldRefName.Length == 2)
                {
                    value = m_resolver.GetBaselineValue(fieldRefName[1]);
                }
            }
            else
            {
                value = m_resolver.GetParamValue(fieldRef, m_CurrentdataPeriodItem);
            }
            return value;
        }

        public string TableKey
        {
            get { return m_dt.TableName; }
        }

        public string Id
        {
            get { return null; }
        }

        /// <summary>
        /// Must be called before evaluating for each period. Until it is, GetParamValue receives
        /// null as the period.
        /// </summary>
        public void SetCurrentDataPeriod(string dataPeriod)
        {
            m_CurrentdataPeriodItem = dataPeriod;
        }

        /// <summary>
        /// Returns everything after the first dot of a baseline reference, so "Baseline.a.b" gives
        /// "a.b". Any other reference is returned unchanged.
        /// </summary>
        private string GetParameterName(string fieldRef)
        {
            if (IsBaselineField(fieldRef))
            {
                return fieldRef.Substring(fieldRef.IndexOf(".") + 1);
            }
            else
            {
                return fieldRef;
            }
        }

        /// <summary>
        /// Split always returns at least one element, so arr[0] exists. The comparison uses the
        /// invariant culture and ignores case, so "BASELINE.x" matches.
        /// </summary>
        private bool IsBaselineField(string fieldRef)
        {
            bool result = false;
            string[] arr = fieldRef.Split('.');
            if (arr.Length > 0)
            {
                result = String.Compare(arr[0], Baseline, StringComparison.InvariantCultureIgnoreCase) == 0;
            }
            return result;
        }

        public IFieldMetaData GetFieldMetaData(string fieldRef)
        {
            return null;
        }

        #endregion
    }
}
