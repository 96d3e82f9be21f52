/*
 * Script service for stored prompts used by the admin UI: save a create or update request, list,
 * get by id and delete. Every public method goes through InvokeController. InvokeController first
 * runs Initialise, which asserts the session and, unless that check was turned off when the
 * service was built, admin rights. It then builds a repository, validator, ValidateOnSave2 and
 * controller over a connection created for that call only.
 */
using HEAT.Cache.Contract;
using ServiceManager.Logging;
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.Services;
using DataLayer;
using SaaS.WebUI.AdminUI.Controllers;
using Controllers = SaaS.WebUI.AdminUI.Controllers;
using DataLayer.StoredPrompts;
using DataLayer.StoredPrompts.Requests;
using SaaS.WebUI.AdminUI.StoredPrompts;
using SaaS.WebUI.ChangeLoggerHelper;
using StoredPrompts = SaaS.WebUI.AdminUI.StoredPrompts;

namespace SaaS.WebUI.Services
{
    [WebService(Namespace = "SaaS.WebUI.Services")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.ComponentModel.ToolboxItem(false)]
    [System.Web.Script.Services.ScriptService]
    public class StoredPromptService : AdminUiWebService
    {
        /// <summary>
        /// This is set only in the constructors. It defaults to true, and only the constructor that
        /// takes a parameter can turn the admin check off.
        /// </summary>
        private bool AssertAdmin { get; }

        public StoredPromptService() : base()
        {
            AssertAdmin = true;
        }

        /// <summary>
        /// A call with no arguments binds to the parameterless constructor, not this one, so both
        /// paths end with AssertAdmin set to true.
        /// </summary>
        public StoredPromptService(bool assertAdmin = true) : base()
        {
            AssertAdmin = assertAdmin;
        }

        private void Initialise()
        {
            // The session is checked before admin rights, so a caller with no session fails on the
            // session check first.
            SessionAssert();

            if (AssertAdmin)
            {
                AdminRightsAssert();
            }
        }

        [WebMethod(Description = "Save any changes made in the admin UI to the list of stored prompts", EnableSession = false)]
        public SaveStoredPromptResponse SaveStoredPrompt(CreateStoredPromptRequest createStoredPromptRequest, UpdateStoredPromptRequest updateStoredPromptRequest)
        {
            return InvokeController(c =>
            {
                var createStoredPrompt = createStoredPromptRequest;
                var updateStoredPrompt = updateStoredPromptRequest;
                // The create and update requests are passed together in one controller call.
                return c.SaveStoredPrompt(createStoredPrompt, updateStoredPrompt);
            });
        }

        [WebMethod(Description = "List all stored prompts", EnableSession = false)]
        public GetStoredPromptsResponse ListStoredPrompts()
        {
            return InvokeController(c =>
            {
                return c.ListStoredPrompts();
            });
        }

        [WebMethod(Description = "Get stored prompt by stored prompt id", EnableSession = false)]
        public GetStoredPromptResponse GetStoredPromptById(string storedPromptId)
        {
            return InvokeController(c =>
            {
                return c.GetStoredPromptById(storedPromptId);
            });
        }

        [WebMethod(Description = "Delete a specific stored prompt", EnableSession = false)]
        public DeleteStoredPromptResponse DeleteStoredPrompt(DeleteStoredPromptRequest deleteRequest)
        {
            return InvokeController(c =>
            {
                return c.DeleteStoredPrompt(deleteRequest);
            });
        }

        private T InvokeController<T>(Func<IStoredPromptsController, T> controllerAction)
        {
            // Initialise runs before the connection is opened, so a failed check throws before any
            // database work starts.
            Initialise();
            using (var conn = new Connection(SessionContext))
            {
                var validateOnSave2 = new ValidateOnSave2(SessionContext, conn);
                // A single repository instance is shared by the validator and the controller.
                var storedPromptRepository = new StoredPromptRepository(SessionContext);
                IStoredPromptsController controller = new StoredPrompts.StoredPromptsController(
                    storedPromptRepository, 
                    new StoredPromptValidator(storedPromptRepository), 
                    validateOnSave2, 
                    SessionContext, conn, 
                    new ChangeLoggerWrapper());
                // The result is computed while the connection is still open. It is disposed when
                // the using block ends.
                var result = controllerAction(controller);

                return result;
            }
        }
    }
}
