using System.Collections.Generic;
using DataLayer;
using DataLayer.StoredPrompts.Definition;
using HEAT.Form;
using SaaS.WebUI.RestAPI.Model;

namespace SaaS.WebUI.RestAPI.Interfaces
{
    public interface IFormMetaDataHelper
    {

        /// <summary>
        /// This method checks whether the BO is valid or not
        /// </summary>
        /// <param name="name"></param>
        /// <returns>true / false</returns>
        bool ValidateBusinessObject(string name);

        /// <summary>
        /// This method check for valid odata operations
        /// </summary>
        /// <param name="op"></param>
        /// <returns></returns>
        bool isValidOperation(string op);

        /// <summary>
        /// This method returns FormMetaData about the business object
        /// </summary>
        /// <param name="name">name of the business object</param>
        /// <param name="sessionContext">session context</param>
        /// <returns>FormMetaData List JSON String</returns>

        List<FormDetail> GetFormDetails(string name, ISessionContext sessionContext);

        /// <summary>
        ///   This method returns the Form meta data definition corresponding to the passed name and the type
        /// </summary>
        /// <param name="name">Name of the form</param>
        /// <param name="type">Type of the form</param>
        /// <param name="sessionContext">Session context</param>
        /// <returns>FormMetaData JSON String</returns>
        FormMetaDataDefinition GetFormMetaDataDefinition(string boName, string FormName, ISessionContext sessionContext, bool needIntialize = false);

        /// <summary>
        /// This method maps form meta data definition model
        /// </summary>
        /// <param name="def">HEAT form definition</param>
        /// <param name="FormName">Form name</param>
        /// <param name="session">Session Context</param>
        /// <param name="boName">Business object name</param>
        /// <returns>mapped form meta data definition model</returns>
        FormMetaDataDefinition MapFormMetaData(DataLayer.FormDef def, string FormName, ISessionContext session, string boName, bool needIntialize = false);

        /// <summary>
        ///  This method returns the validate values against business object and field refs 
        /// </summary>
        /// <param name="fieldRefs">Validation field ref Eg:"NonTech.Priority"</param>
        /// <param name="dependentValues">Dependent values against the validation list if configured</param>
        /// <param name="businessobject">Business Object name</param>
        /// <param name="sessionContext">Session Context</param>
        /// <returns>ValidateValues List JSON String</returns>
        IDictionary<string, List<ValidatedValues>> GetValidationListValues(List<string> fieldRefs, IDictionary<string, object> dependentValues, string businessobject, ISessionContext sessionContext);

        /// <summary>
        /// This method validates the business object data with Validation List, Form Rules(Required/Hidden)  and Duplicate Rules
        /// </summary>
        /// <param name="businessobject">BO name</param>
        /// <param name="data">BO Data(DT)</param>
        /// <param name="context">Session Context</param>
        /// <param name="Method">POST/PUT/PATCH</param>
        /// <returns></returns>
        FormValidationResponse ValidateBusinessObjectData(string businessobject, Dictionary<string, object> data, ISessionContext context, string Method);
    }
}
