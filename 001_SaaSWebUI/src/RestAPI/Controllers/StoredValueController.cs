/*
 * Exposes stored values over REST through four actions: a read by record id, a save with a
 * read-back of the saved record, and a get and a set of a user-specific value keyed by id. Every
 * action validates its arguments, then calls Initialize, which builds the helper from the
 * request's session context together with a connection, validator, repository and change logger.
 * Null results become ISM_4004 and blank arguments become ISM_4000. A StoredValueDataException
 * from saving becomes ISM_4000 with its message, and any other exception becomes ISM_5000 with the
 * exception message appended.
 */
using System;
using System.Web.Http;
using DataLayer;
using HEAT.Cache.Contract;
using SaaS.WebUI.AdminUI.StoredValues;
using SaaS.WebUI.ChangeLoggerHelper;
using SaaS.WebUI.RestAPI.Helpers;
using SaaS.WebUI.RestAPI.Handlers;
using SaaS.WebUI.RestAPI.Interfaces;
using SaaS.WebUI.RestAPI.Model;

namespace SaaS.WebUI.RestAPI.Controllers
{
    public class StoredValueController : ApiController
    {
        /// <summary>
        /// Assigned only in Initialize; each action uses it after that call and gets a fresh helper
        /// graph per call.
        /// </summary>
        private IStoredValueHelper _storedValueHelper;

        private void Initialize()
        {
            // Needs the current request. A missing session-context key throws inside the action's
            // try and ends as ISM_5000.
            ISessionContextEx sessionContextEx = (ISessionContextEx)Request.Properties[ContextConst.SessionContext];
            // The connection and the repository share the same session context, and the connection
            // is handed only to the helper.
            IConnection connection = new Connection(sessionContextEx);
            DataLayer.StoredValues.StoredValuesRepository storedValuesRepository = new DataLayer.StoredValues.StoredValuesRepository(sessionContextEx, null, null);
            var validator = new StoredValuesValidator(storedValuesRepository);
            var changeLogger = new ChangeLoggerWrapper();

            _storedValueHelper = new StoredValueHelper(validator, storedValuesRepository, sessionContextEx, connection, changeLogger);

        }

        [HttpGet]
        [Route("api/rest/StoredValue/GetStoredValue")]
        public IHttpActionResult GetStoredValue(string id)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(id))
                {
                    return new CustomExceptionHandler("ISM_4000").response;
                }

                Initialize();

                var storedValue = _storedValueHelper.GetStoredValueByRecId(id);

                if (storedValue != null)
                {
                    return Ok(storedValue);
                }

                return new CustomExceptionHandler("ISM_4004").response;
            }
            catch (Exception ex)
            {
                return new CustomExceptionHandler("ISM_5000", "Something went wrong while finding StoredValue: Exception - " + ex.Message + " ").response;
            }
        }

        [HttpPost]
        [Route("api/rest/StoredValue/SaveStoredValue")]
        public IHttpActionResult SaveStoredValue(StoredValueRequestModel storedValueRequestModel)
        {
            try
            {
                if (storedValueRequestModel == null)
                {
                    return new CustomExceptionHandler("ISM_4000", "StoredValue parameters cannot be empty").response;
                }

                Initialize();

                // Reading the record back by the id the save returned makes the response reflect
                // the stored state. A null read gives ISM_4004 after the save has already
                // happened.
                string recId = _storedValueHelper.SaveStoredValue(storedValueRequestModel);

                var storedValue = _storedValueHelper.GetStoredValueByRecId(recId);
                if (storedValue != null)
                {
                    return Ok(storedValue);
                }

                return new CustomExceptionHandler("ISM_4004").response;
            }
            catch (StoredValueDataException exception)
            {
                return new CustomExceptionHandler("ISM_4000", exception.Message).response;
            }
            catch (Exception ex)
            {
                return new CustomExceptionHandler("ISM_5000", "Something went wrong while saving the StoredValue: Exception - " + ex.Message + " ").response;
            }
        }

        [HttpGet]
        [Route("api/rest/StoredValue/TryGetUserSpecificStoredValue")]
        public IHttpActionResult TryGetUserSpecificStoredValue(string id)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(id))
                {
                    return new CustomExceptionHandler("ISM_4000").response;
                }

                Initialize();

                // Unlike GetStoredValue, the id goes to the user-specific lookup; if no value
                // comes back for it, the action returns ISM_4004.
                var storedValue = _storedValueHelper.TryGetUserSpecificValue(id);

                if (storedValue != null)
                {
                    return Ok(storedValue);
                }

                return new CustomExceptionHandler("ISM_4004").response;
            }
            catch (Exception ex)
            {
                return new CustomExceptionHandler("ISM_5000", "Something went wrong while finding StoredValue: Exception - " + ex.Message + " ").response;
            }
        }

        [HttpPost]
        [Route("api/rest/StoredValue/SetUserSpecificStoredValue")]
        public IHttpActionResult SetUserSpecificStoredValue(string id, string value)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(id))
                {
                    return new CustomExceptionHandler("ISM_4000").response;
                }

                // A blank value is rejected the same way as a blank id, so this endpoint cannot
                // set an empty or whitespace value.
                if (string.IsNullOrWhiteSpace(value))
                {
                    return new CustomExceptionHandler("ISM_4000").response;
                }

                Initialize();

                _storedValueHelper.SetUserSpecificStoredValue(id, value);

                // Success returns an empty Ok without echoing the value that was set.
                return Ok();
            }
            catch (Exception ex)
            {
                return new CustomExceptionHandler("ISM_5000", "Something went wrong setting user specific value: Exception - " + ex.Message + " ").response;
            }
        }
    }
}
