using System.Collections.Generic;
using System.Web.Services;
using DataLayer;
using HEAT.ServiceCatalog.Models;
using SaaS.WebUI.ServiceCatalog.Models;
using SaaS.WebUI.ServiceCatalog.Integration;
using System.Xml.Serialization;
using MetaDataDefinition.Revisions.Current.ExpressionMetaData;
using BinaryNode = MetaDataDefinition.Revisions.R1.ExpressionMetaData.BinaryNode;
using FieldNode = MetaDataDefinition.Revisions.R1.ExpressionMetaData.FieldNode;
using LiteralNode = MetaDataDefinition.Revisions.R1.ExpressionMetaData.LiteralNode;
using UnaryNode = MetaDataDefinition.Revisions.R1.ExpressionMetaData.UnaryNode;
using ConditionNode = MetaDataDefinition.Revisions.R1.ExpressionMetaData.ConditionNode;
using FunctionNode = MetaDataDefinition.Revisions.R1.ExpressionMetaData.FunctionNode;
using NullNode = MetaDataDefinition.Revisions.R1.ExpressionMetaData.PlaceHolderNode;
using HEAT.ServiceCatalog.Models.ServiceReqTemplate;
using HEAT.ServiceCatalog.Models.ServiceReqTemplateParam;
using Platform.Business;

namespace SaaS.WebUI.ServiceAPI.ServiceCatalog
{
    /// <summary>
    /// This service is used for contacting the Service Catalog
    /// </summary>
    [WebService(Namespace = "SaaS.WebUI.Services")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.ComponentModel.ToolboxItem(false)]
    [System.Web.Script.Services.ScriptService]
    public class ServiceCatalog : ServiceAPIBase
    {
        #region GetTemplates
        /// <summary>
        /// This method gets a page of all the templates
        /// </summary>
        /// <retval>returns a page of templates.</retval> 
        [WebMethod]
        public ServiceReqTemplateExtPaging GetTemplates(int nPageSize, int nPageNumber)
        {

            SaaS.WebUI.ServiceCatalog.Integration.ServiceCatalog svCatalog = new SaaS.WebUI.ServiceCatalog.Integration.ServiceCatalog();
            return svCatalog.GetTemplates(string.Empty, string.Empty, string.Empty, string.Empty, nPageSize, nPageNumber);
        }

        /// <summary>
        /// This method gets a page of all the templates; the search string is not applied
        /// </summary>
        /// <retval>returns a page of templates.</retval> 
        [WebMethod]
        public ServiceReqTemplateExtPaging GetTemplateBySearchString(string strSearchString, int nPageSize, int nPageNumber)
        {
            SaaS.WebUI.ServiceCatalog.Integration.ServiceCatalog svCatalog = new SaaS.WebUI.ServiceCatalog.Integration.ServiceCatalog();
            return svCatalog.GetTemplates(string.Empty, string.Empty, string.Empty, string.Empty, nPageSize, nPageNumber);
        }

        /// <summary>
        /// This method gets a page of all the templates; the CustomerID is not applied
        /// </summary>
        /// <retval>returns a page of templates.</retval>
        [WebMethod]
        public ServiceReqTemplateExtPaging GetTemplatesByCustomer(string strCustomerID, int nPageSize, int nPageNumber)
        {

            SaaS.WebUI.ServiceCatalog.Integration.ServiceCatalog svCatalog = new SaaS.WebUI.ServiceCatalog.Integration.ServiceCatalog();
            return svCatalog.GetTemplates(string.Empty, string.Empty, string.Empty, string.Empty, nPageSize, nPageNumber);
        }

        /// <summary>
        /// This method gets a page of all the templates; the search string and the CustomerID are not applied
        /// </summary>
        /// <retval>returns a page of templates.</retval>
        [WebMethod]
        public ServiceReqTemplateExtPaging GetTemplatesByCustomerAndSearchString(string strSearchString, string strCustomerID, int nPageSize, int nPageNumber)
        {
            SaaS.WebUI.ServiceCatalog.Integration.ServiceCatalog svCatalog = new SaaS.WebUI.ServiceCatalog.Integration.ServiceCatalog();
            return svCatalog.GetTemplates(string.Empty, string.Empty, string.Empty, string.Empty, nPageSize, nPageNumber);
        }

        /// <summary>
        /// This method gets a page of all the templates; the CategoryID is not applied
        /// </summary>
        /// <retval>returns a page of templates.</retval> 
        [WebMethod]
        public ServiceReqTemplateExtPaging GetTemplatesByCategory(string strCategoryID, int nPageSize, int nPageNumber)
        {
            SaaS.WebUI.ServiceCatalog.Integration.ServiceCatalog svCatalog = new SaaS.WebUI.ServiceCatalog.Integration.ServiceCatalog();
            return svCatalog.GetTemplates(string.Empty, string.Empty, string.Empty, string.Empty, nPageSize, nPageNumber);
        }

        /// <summary>
        /// This method gets a page of all the templates
        /// </summary>
        /// <retval>returns a page of templates.</retval> 
        [WebMethod]
        public ServiceReqTemplateExtPaging GetFrequentlyUsedTemplates(int nPageSize, int nPageNumber)
        {

            SaaS.WebUI.ServiceCatalog.Integration.ServiceCatalog svCatalog = new SaaS.WebUI.ServiceCatalog.Integration.ServiceCatalog();
            return svCatalog.GetTemplates(string.Empty, string.Empty, string.Empty, string.Empty, nPageSize, nPageNumber);
        }
        #endregion
        /// <summary>
        /// List of Service Request Categories 
        /// </summary>
        /// <retval>returns list of Service Request Categories.</retval>
        [WebMethod]
        public List<scServiceReqCategory> GetRequestCategories()
        {

            SaaS.WebUI.ServiceCatalog.Integration.ServiceCatalog svCatalog = new SaaS.WebUI.ServiceCatalog.Integration.ServiceCatalog();

            return svCatalog.GetRequestCategories();
        }
        /// <summary>
        /// This method gets template params which requires user inputs to execute the Fulfillments bound to the template..
        /// </summary>
        /// <retval>returns List of scServiceReqTemplateParam.</retval> 
        [WebMethod]
        [XmlInclude(typeof(BinaryNode))]
        [XmlInclude(typeof(FieldNode))]
        [XmlInclude(typeof(LiteralNode))]
        [XmlInclude(typeof(UnaryNode))]
        [XmlInclude(typeof(ConditionNode))]
        [XmlInclude(typeof(FunctionNode))]
        [XmlInclude(typeof(NullNode))]
        public List<scServiceReqTemplateParam> GetscServiceReqTemplateParams(string strTemplateID)
        {

            SaaS.WebUI.ServiceCatalog.Integration.ServiceCatalog svCatalog = new SaaS.WebUI.ServiceCatalog.Integration.ServiceCatalog();
            return svCatalog.GetscServiceReqTemplateParams(strTemplateID);
        }
        /// <summary>
        /// This method triggers fulfillment of the request
        /// </summary>
        /// <retval>returns boolean.</retval> 
        [WebMethod]
        public bool TriggerFulfillment(string strRequestID, string customerID)
        {
            SaaS.WebUI.ServiceCatalog.Integration.ServiceCatalog svCatalog = new SaaS.WebUI.ServiceCatalog.Integration.ServiceCatalog();
            return svCatalog.TriggerFulfillment(strRequestID, customerID);
        }
    }
}
