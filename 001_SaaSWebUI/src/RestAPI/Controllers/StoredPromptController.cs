/*
 * Exposes stored prompts over REST through three actions: a list read, a read by record id, and a
 * save that answers with the record read back after saving. Each action checks its input, then
 * calls Initialize to build the helper from the request's session context. A null result becomes
 * the ISM_4004 response. A StoredPromptDataException from saving becomes ISM_4000 with its
 * message, and any other exception becomes ISM_5000 with the exception message appended.
 */
using System;
using System.Web.Http;
using DataLayer;
using DataLayer.StoredPrompts;
using HEAT.Cache.Contract;
using SaaS.WebUI.AdminUI.StoredPrompts;
using SaaS.WebUI.ChangeLoggerHelper;
using SaaS.WebUI.RestAPI.Helpers;
using SaaS.WebUI.RestAPI.Handlers;
using SaaS.WebUI.RestAPI.Interfaces;
using SaaS.WebUI.RestAPI.Model;

namespace SaaS.WebUI.RestAPI.Controllers
{
    public class StoredPromptController : ApiController
    {
        /// <summary>
        /// Set only by Initialize, so each action must call Initialize before using it; a new
        /// helper, validator and repository are built on every call.
        /// </summary>
        private IStoredPromptHelper _storedPromptHelper;

        private void Initialize()
        {
            // The session context is read from the current request's properties, so this can run
            // only inside an action. If the key is absent, the dictionary indexer throws, and the
            // caller's catch turns that into ISM_5000.
            ISessionContextEx sessionContextEx = (ISessionContextEx)Request.Properties[ContextConst.SessionContext];
            StoredPromptRepository storedPromptRepository = new StoredPromptRepository(sessionContextEx, null);
            var validator = new StoredPromptValidator(storedPromptRepository);
            var changeLogger = new ChangeLoggerWrapper();

            _storedPromptHelper = new StoredPromptHelper(validator, storedPromptRepository, sessionContextEx, changeLogger, null);

        }

        [HttpGet]
        [Route("api/rest/StoredPrompt/GetStoredPromptsList")]
        public IHttpActionResult GetStoredPromptsList()
        {
            try
            {
                Initialize();

                var storedPrompts = _storedPromptHelper.GetStoredPromptsList();

                if (storedPrompts != null)
                {
                    return Ok(storedPrompts);
                }

                // Only a null list is reported as ISM_4004; an empty list still goes back through
                // Ok.
                return new CustomExceptionHandler("ISM_4004").response;
            }
            catch (Exception ex)
            {
                return new CustomExceptionHandler("ISM_5000", "Something went wrong while finding StoredPrompt: Exception - " + ex.Message + " ").response;
            }
        }

        [HttpGet]
        [Route("api/rest/StoredPrompt/GetStoredPrompt")]
        public IHttpActionResult GetStoredPrompt(string id)
        {
            try
            {
                // Checked before Initialize, so a missing or blank id is rejected without building
                // the repository.
                if (string.IsNullOrWhiteSpace(id))
                {
                    return new CustomExceptionHandler("ISM_4000").response;
                }

                Initialize();

                var storedPrompt = _storedPromptHelper.GetStoredPromptByRecId(id);

                if (storedPrompt != null)
                {
                    return Ok(storedPrompt);
                }

                return new CustomExceptionHandler("ISM_4004").response;
            }
            catch (Exception ex)
            {
                return new CustomExceptionHandler("ISM_5000", "Something went wrong while finding StoredPrompt: Exception - " + ex.Message + " ").response;
            }
        }

        [HttpPost]
        [Route("api/rest/StoredPrompt/SaveStoredPrompt")]
        public IHttpActionResult SaveStoredPrompt(StoredPromptRequestModel StoredPromptRequestModel)
        {
            try
            {
                if (StoredPromptRequestModel == null)
                {
                    return new CustomExceptionHandler("ISM_4000", "StoredPrompt parameters cannot be empty").response;
                }

                Initialize();

                // The saved record is read back by the returned record id, so the response shows
                // what was stored rather than the incoming model. If that read finds nothing,
                // ISM_4004 is returned even though the save already ran.
                string recId = _storedPromptHelper.SaveStoredPrompt(StoredPromptRequestModel);

                var storedPrompt = _storedPromptHelper.GetStoredPromptByRecId(recId);
                if (storedPrompt != null)
                {
                    return Ok(storedPrompt);
                }

                return new CustomExceptionHandler("ISM_4004").response;
            }
            catch (StoredPromptDataException exception)
            {
                // Data errors from saving are answered as ISM_4000 with their own message; this
                // catch must stay ahead of the general one below.
                return new CustomExceptionHandler("ISM_4000", exception.Message).response;
            }
            catch (Exception ex)
            {
                return new CustomExceptionHandler("ISM_5000", "Something went wrong while saving the StoredPrompt: Exception - " + ex.Message + " ").response;
            }
        }
    }
}
