/*
 * Web service for session-bound validation-list queries used by the service catalog.
 * QueryValidParameterValues checks the session and passes its arguments through to
 * SCValidationListController. QueryValidParameterValuesByDef runs a given list definition directly
 * and returns each row as display text, stored value and price. When the display field is a money
 * field, the display text also gets the record's currency code. RetrieveUserInfo hands back the
 * current user's id and org unit from UserInfoController.
 */
using DataLayer;
using HEAT;
using HEAT.SelfService.Controllers;
using HEAT.ServiceCatalog.Controllers;
using HEAT.ServiceCatalog.Models;
using HEAT.ValidationList.Controllers;
using HEAT.ValidationList.Models;
using MetaDataDefinition;
using SaaS.WebUI.Action;
using SaaS.WebUI.MetaObject;
using SaaS.WebUI.MetadataServices;
using SaaS.WebUI.Services;
using SaaS.WebUI.Setup;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.Hosting;
using System.Web.Script.Serialization;
using System.Web.Services;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using SaaS.WebUI.Context;

namespace SaaS.WebUI.ServiceCatalog
{
    /// <summary>
    /// Provides Methods for ServiceCatalog
    /// </summary>
    public partial class ServiceCatalogService : AppWebService
    {
        /// <summary>
        /// The parameterless constructor is for the web service runtime; the overload takes an
        /// ASP.NET Core HttpContext for callers that have one.
        /// </summary>
        public ServiceCatalogService()
          : base()
        {
        }

        public ServiceCatalogService(Microsoft.AspNetCore.Http.HttpContext httpContext)
          : base(httpContext)
        {
        }

        public void RetrieveUserInfo(IConnection conn, out string strUserIdRet, out string strOrgUnit)
        {
            // Both values come from the current SessionContext.
            UserInfoController.RetrieveUserInfo(out strUserIdRet, out strOrgUnit, SessionContext);
        }

        /// <summary>
        /// Return list of object field values
        /// </summary>
        /// <param name="strRecId">record id of current object (in this case - Service Request Template)</param>
        /// <param name="strValidationRecId">validationListDef which will be queried</param>
        /// <param name="query">query input string</param>
        /// <param name="strValidationName">validationListDef name which will be queried</param>
        /// <param name="parameterConfig">config of parameter which uses this query</param>
        /// <param name="constraintParams">object param that is validated a list of constraints</param>
        /// <returns>list of object field values</returns>
        [WebMethod(Description = "Return list of object field values")]
        public List<List<object>> QueryValidParameterValues(string strRecId, string strValidationRecId, string query,
          string strValidationName, ValidationListConfig parameterConfig, List<ValidationListConstraint> constraintParams, int maxRecordsCount)
        {
            // The session check runs before any query; maxRecordsCount is passed through unchanged
            // as the row limit.
            SessionAssert(500);

            return SCValidationListController.QueryValidParameterValues(strRecId, strValidationRecId, strValidationName, query, null, parameterConfig, constraintParams, maxRecordsCount, null, SessionContext);
        }

        /// <summary>
        /// Return list of object field values
        /// </summary>
        /// <param name="def">def which will be queried</param>
        /// <returns>list of object field values</returns>
        [WebMethod(Description = "Return list of object field values")]
        public IEnumerable<object[]> QueryValidParameterValuesByDef(SCValidationListDef def)
        {
            SessionAssert(500);

            // A null definition yields an empty sequence, not an error.
            if (def == null) return Enumerable.Empty<object[]>();

            using (var conn = new Connection(SessionContext))
            {
                bool isCurrencyDisplayField = false;
                // Table metadata is needed to learn the display field's data type; a display field
                // missing from the table is treated as non-currency.
                ITableMetaData tableMetaData = Meta.Readonly.Get<ITableMetaData>(def.TableRef, SessionContext, null);

                if (tableMetaData.Fields.TryGetValue(def.DisplayValue.FieldRef, out IFieldMetaData displayFieldMeta) &&
                    displayFieldMeta.DataType == DBDataType.DBMoney)
                {
                    isCurrencyDisplayField = true;
                }

                var validationList = new HEAT.ValidationList.Models.ValidationList(SessionContext);
                ObjectQuery q = validationList.MakeQuery(null, conn, def, null, SessionContext);

                // ToList materializes the rows inside the using block, so the lazy Select runs
                // while the connection is still open.
                return q.Select(r =>
                {
                    string display;
                    if (isCurrencyDisplayField)
                    {
                        // The currency code field is derived from the display field's metadata, so
                        // a money display of 100 on a row whose code field holds EUR becomes "100
                        // EUR".
                        string currencyCodeFieldName = CurrencyController.GetCurrencyCodeFieldName(displayFieldMeta);
                        display = string.Format("{0} {1}", validationList.Display(r), r.of[q.FirstTable.TableKey, currencyCodeFieldName].GetString());
                    }
                    else
                    {
                        display = validationList.Display(r);
                    }

                    // The element order is display, value, price, which differs from the id,
                    // value, display, price layout returned by QueryValidParameterValues.
                    return new object[]
                    {
                        display,
                        validationList.Value(r),
                        validationList.Price(r, SessionContext)
                    };
                }).ToList();
            }
        }
    }
}
