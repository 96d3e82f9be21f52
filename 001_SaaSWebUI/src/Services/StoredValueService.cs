using DataLayer;
using DataLayer.StoredValues;
using DataLayer.StoredValues.Requests;
using SaaS.WebUI.AdminUI.Controllers;
using SaaS.WebUI.AdminUI.StoredValues;
using System.Collections.Generic;
using System.ComponentModel;
using System.Web.Script.Services;
using System.Web.Services;

namespace SaaS.WebUI.Services
{
    /// <summary>
    /// StoredValueService 
    /// </summary>
    [WebService(Namespace = "SaaS.WebUI.Services")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [ToolboxItem(false)]
    [ScriptService]
    public class StoredValueService : AdminUiWebService
    {
        private bool AssertAdmin { get; }

        /// <summary>
        /// Default Constructor
        /// </summary>
        public StoredValueService()
        {
            AssertAdmin = true;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="assertAdmin">whether to assert that we are in the admin UI</param>
        public StoredValueService(bool assertAdmin = true)
        {
            AssertAdmin = assertAdmin;
        }

        /// <summary>
        /// Basic Initialize Asserts
        /// </summary>
        private void Initialise()
        {
            //Assert SessionContext and UserType
            SessionAssert(500);
            //Assert Security Rights
            if (AssertAdmin) 
            { 
                QuickActionRightsAssert(); 
            }
        }

        /// <summary>
        /// Saves stored values from the admin UI
        /// </summary>
        /// <param name="createStoredValueRequests">a list of create stored value requests</param>
        /// <param name="updateStoredValueRequests">a list of update stored value requests</param>
        /// <returns>response that contains response code and response message</returns>
        [WebMethod(Description = "Save any changes made in the admin UI to the list of stored values", EnableSession = false)]
        public SaveStoredValuesResponse SaveStoredValues(List<CreateStoredValueRequest> createStoredValueRequests, List<UpdateStoredValueRequest> updateStoredValueRequests)
        {
            return InvokeController(c => c.SaveStoredValues(createStoredValueRequests, updateStoredValueRequests));
        }

        /// <summary>
        /// Fetches all stored values
        /// </summary>
        /// <returns>a response containing a list of <see cref="StoredValue"/></returns>
        [WebMethod(Description = "List all stored values", EnableSession = false)]
        public GetStoredValuesResponse ListStoredValues()
        {
            return InvokeController(c => c.ListStoredValues());
        }

        /// <summary>
        /// Deletes the specified stored value instance, also deleting the associated audit history
        /// </summary>
        /// <param name="deleteRequest">the delete request</param>
        /// <returns>the response code and response message</returns>
        [WebMethod(Description = "Delete a specific stored value", EnableSession = false)]
        public DeleteStoredValueResponse DeleteStoredValue(DeleteStoredValueRequest deleteRequest)
        {
            return InvokeController(c => c.DeleteStoredValue(deleteRequest));
        }

        private T InvokeController<T>(System.Func<IStoredValuesController, T> controllerAction)
        {
            Initialise();
            //Create Connection
            using (var conn = new Connection(SessionContext))
            {
                var validator = new ValidateOnSave2(SessionContext, conn);
                var storedValuesRepository = new StoredValuesRepository(SessionContext);
                var controller = new StoredValuesController(storedValuesRepository, new StoredValuesValidator(storedValuesRepository), validator, SessionContext, conn, new ChangeLoggerHelper.ChangeLoggerWrapper());
                return controllerAction.Invoke(controller);
            }
        }
    }
}
