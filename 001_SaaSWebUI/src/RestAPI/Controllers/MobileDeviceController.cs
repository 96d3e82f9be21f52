/*
 * Registers the signed-in user's mobile device as a record of the ivnt_mobiledeviceregistration
 * data source, turns biometric sign-in on or off for that device, and clears the user's
 * notifications. The two POST actions share one path: read the data source name and session
 * context from the request properties, parse the JSON body into a dictionary and copy its fields
 * into an ObjectCommandData without the fields the server fills itself. They then look up the
 * caller's employee record by login ID, add the employee fields, encrypt the device ID and search
 * for a registration with it. A match is updated and returns 200, no match is inserted and returns
 * 201, through the upsert helper or the biometric helper resolved from the shared Autofac
 * container. Every other outcome is turned into a response by CustomExceptionHandler with an error
 * code.
 */
using System;
using System.Collections.Generic;
using System.Web.Http;
using System.Web.Script.Serialization;
using System.Net;
using System.Net.Http;
using Microsoft.OData;
using System.Net.Http.Formatting;
using SaaS.WebUI.RestAPI.RateLimit;
using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Routing;
using Autofac;
using SaaS.WebUI.RestAPI.Interfaces;
using SaaS.WebUI.RestAPI.Container;
using SaaS.WebUI.RestAPI.Helpers;
using SaaS.WebUI.Services;
using DataLayer;
using System.Linq;
using Microsoft.AspNet.OData.Extensions;
using Microsoft.OData.Edm;
using System.Configuration;
using JalleVan.WebUI.RestAPI.RateLimit;

namespace SaaS.WebUI.RestAPI.Controllers
{
    [ValidationFilter]
    public class MobileDeviceController : ODataController
    {


        /// <summary>
        /// Static, so the container is built once for the type; the instance fields below resolve
        /// their services from it each time a controller is constructed, and the lifetime of what
        /// they get depends on the container's registrations.
        /// </summary>
        public static IContainer container = IoCBuilder.GetContainer();
        public IRetrieveBusinessObjectInstance retrieveBoHelper = container.Resolve<IRetrieveBusinessObjectInstance>();
        public IEdmObjectMapper edmObjectMapper = container.Resolve<IEdmObjectMapper>();
        public IODataTransaction _datatransaction = container.Resolve<IODataTransaction>();
        public IMobileUpsertOperation _upserthelper = container.Resolve<IMobileUpsertOperation>();
        public IBioMetricEnableOperation _enablehelper = container.Resolve<IBioMetricEnableOperation>();

        /// <summary>
        /// Names the fields a client may not set, because the actions below fill them from the
        /// session and the employee lookup; incoming keys matching them are dropped. The match
        /// ignores case, so "IVNT_EMPID" is dropped as well as "ivnt_EmpID".
        /// </summary>
        private static bool IsServerAssignedField(string name)
        {
            return string.Equals(name, "ivnt_BioMetricToken", StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "ivnt_EmpID", StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "ivnt_EmpLink", StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        ///  Post method used to Update or Insert Records as with check with DeviceId based on the Notification.
        /// </summary>
        /// <returns>Returns StatusCode.</returns>
        [HttpPost]
        public IHttpActionResult Post()
        {
            // These property reads and the body read below run before the try, so anything they
            // throw is not turned into a response by the catch at the end.
            string objectFullName = (string)Request.Properties["ODataDataSource"];
            ISessionContext context = (ISessionContext)Request.Properties[ContextConst.SessionContext];

            // Blocks on the asynchronous body read; the whole body is held as one string for the
            // serializer.
            string contentString = Request.Content.ReadAsStringAsync().Result;
            try
            {
                if (string.IsNullOrWhiteSpace(objectFullName))
                {
                    return new Handlers.CustomExceptionHandler("ISM_4000").response;
                }
                if (string.IsNullOrWhiteSpace(contentString))
                {
                    return new Handlers.CustomExceptionHandler("ISM_4000").response;
                }
                if (context == null)
                {
                    return new Handlers.CustomExceptionHandler("ISM_4001").response;
                }

                #region Parse Request
                ObjectCommandData boData = new ObjectCommandData()
                {
                    Fields = new List<ObjectCommandDataFieldValue>()
                };
                // ObjectType is made to contain a '#': "ivnt_MobileDeviceRegistration" becomes
                // "ivnt_MobileDeviceRegistration#", while a name already holding '#' is kept
                // unchanged.
                boData.ObjectType = objectFullName.Contains("#") ? objectFullName : objectFullName + "#";

                Dictionary<string, object> keyValuePairs = new Dictionary<string, object>();

                JavaScriptSerializer JSserializer = new JavaScriptSerializer();
                // A body that is not a JSON object fails here and ends in the ISM_5000 catch with
                // the serializer's message.
                keyValuePairs = JSserializer.Deserialize<Dictionary<string, object>>(contentString);
                string[] necFields = new string[] { "ivnt_DeviceId" };

                

                // Only the device registration data source is accepted, compared after
                // lower-casing, and only when the body carries ivnt_DeviceId; any other
                // combination is rejected before validation or lookup.
                if (objectFullName.ToLower() != "ivnt_mobiledeviceregistration" || !keyValuePairs.ContainsKey("ivnt_DeviceId"))
                {
                    return new Handlers.CustomExceptionHandler("ISM_4000", new string[] { "Un-authorized to access this endpoint." }).response;
                }

                //necessary check with technical field 'DeviceId'
                IRequestResponse validateResponse = necFields.IsValidRequest(keyValuePairs);
                // IsValidRequest checks the required names against the parsed body; any status
                // other than "success", in any casing, is returned with the validator's message.
                if (validateResponse.status.ToLower() != "success")
                {
                    return new Handlers.CustomExceptionHandler("ISM_4000", new string[] { validateResponse.message }).response;
                }
                #endregion

                #region
                if (keyValuePairs != null)
                {
                    // add keyvalue pairs to object data
                    foreach (KeyValuePair<string, object> keyValue in keyValuePairs)
                    {
                        // Each remaining client field is passed on as text: a JSON null stays
                        // null, numbers and booleans become their ToString form.
                        if (!IsServerAssignedField(keyValue.Key))
                        {
                            boData.Fields.Add(new ObjectCommandDataFieldValue() { Name = keyValue.Key, Value = keyValue.Value?.ToString() });
                        }
                    }
                    // Find the Employee login details
                    string loginId = context.LoginID();
                    // Looks up the caller in the current user table by LoginId. The registration
                    // is written only when this reports "Success" and returns a non-empty RecID;
                    // otherwise control falls through to the "Unable to find the Employee Details"
                    // response.
                    OBTATECIntegrationFindBOResponse response = _datatransaction.FindBusinessObject(context, context.SessionKey(), context.ApplicationID(), new IdentityStore(context).CurrentUserTableRef, "LoginId", loginId);
                    if (response.status == "Success")
                    {
                        if (!string.IsNullOrEmpty(response.obj?.RecID))
                        {
                            // add employee RecId to object data
                            boData.Fields.Add(new ObjectCommandDataFieldValue() { Name = "ivnt_EmpID", Value = loginId});
                            boData.Fields.Add(new ObjectCommandDataFieldValue() { Name = "ivnt_EmpLink", Value = response.obj?.RecID });
                            ICenternalConfig configHelper = new CentralConfigHelper();
                            // The raw device ID is read again from the parsed body and encrypted
                            // with the application ID; the search below can only find an earlier
                            // registration if EncryptData yields the same text for the same input
                            // and application.
                            string deviceId = configHelper.EncryptData(keyValuePairs["ivnt_DeviceId"].ToString(), context.ApplicationID());
                            // the registration keeps the device ID encrypted, as it is looked up (here and at biometric sign-in)
                            boData.Fields.First(f => f.Name == "ivnt_DeviceId").Value = deviceId;
                            // Searches the registration object type for a record whose stored
                            // ivnt_DeviceId equals the encrypted value; the returned status string
                            // selects one of the branches below.
                            OBTATECIntegrationFindBOResponse findDeviceResponse = _datatransaction.FindBusinessObject(context, context.SessionKey(), context.ApplicationID(), boData.ObjectType, "ivnt_DeviceId", deviceId);
                            ODataPath path = Request.ODataProperties().Path;
                            IEdmModel edmModel = Request.GetModel();
                            IEdmEntityObject responseObject = null;
                            //Update Record 
                            switch (findDeviceResponse.status)
                            {
                                case "Success":
                                    // Update existing record
                                    boData.ObjectId = findDeviceResponse.obj.RecID.ToUpper().Trim('\'');
                                    // A null result means the helper failed; its stored message is
                                    // then returned instead of the entity.
                                    responseObject = _upserthelper.UpdateOperationForUpsert(context, boData, path, edmModel);
                                    if (responseObject != null)
                                    {
                                        HttpResponseMessage updatedResult = Request.CreateResponse(HttpStatusCode.OK, responseObject);
                                        return this.ResponseMessage(updatedResult);
                                    }
                                    else
                                        return new Handlers.CustomExceptionHandler("ISM_4000", _upserthelper.GetExceptionMessage()).response;

                                // A lookup error ends the request without writing anything.
                                case "Error":
                                    return new Handlers.CustomExceptionHandler("ISM_5000").response;

                                // No registration has this encrypted device ID yet, so a new
                                // record is created and returned with 201 Created.
                                case "NotFound":
                                    // insert case
                                    responseObject = _upserthelper.InsertOperationForUpsert(context, boData, path, edmModel);
                                    if (responseObject != null)
                                    {
                                        HttpResponseMessage insertResult = Request.CreateResponse(HttpStatusCode.Created, responseObject);
                                        return this.ResponseMessage(insertResult);
                                    }
                                    else
                                        return new Handlers.CustomExceptionHandler("ISM_4000", _upserthelper.GetExceptionMessage()).response;

                                // Any status string other than the three above is treated as a
                                // failed upsert.
                                default:
                                    return new Handlers.CustomExceptionHandler("ISM_5000", new string[] { "Unable to Upsert record" }).response;
                            }
                        }
                    }
                    // Reached when the employee lookup does not report "Success" or returns no
                    // RecID.
                    return new Handlers.CustomExceptionHandler("ISM_4000", new string[] { "Unable to find the Employee Details" }).response;
                }
                return new Handlers.CustomExceptionHandler("ISM_4000", new string[] { "Unable to find the businessobject" }).response;
            }
            #endregion
            catch (Exception ex)
            {
                // Parsing, lookup and upsert failures inside the try all end here, reported with
                // the exception's message.
                return new Handlers.CustomExceptionHandler("ISM_5000", new string[] { ex.Message }).response;
            }
            
        }

        /// <summary>
        /// Clears the caller's notifications through the push notification service; it reads no
        /// body and accepts any data source that CheckIsNotificationDataSource approves, unlike the
        /// POST actions which accept only the device registration source.
        /// </summary>
        [HttpDelete]
        public IHttpActionResult DeleteUserNotifications()
        {
            try
            {
                // Here the property reads sit inside the try, so a failure reading them is
                // reported through the catch.
                string objectFullName = (string)Request.Properties["ODataDataSource"];
                ISessionContext context = (ISessionContext)Request.Properties[ContextConst.SessionContext];
                if (string.IsNullOrWhiteSpace(objectFullName))
                {
                    return new Handlers.CustomExceptionHandler("ISM_4000").response;
                }
                if (context == null)
                {
                    return new Handlers.CustomExceptionHandler("ISM_4001").response;
                }
                // A data source that is not a notification source is rejected before any lookup.
                bool isNotificationDsIn = RestAPIExtensions.CheckIsNotificationDataSource(objectFullName);
                if (!isNotificationDsIn) 
                {
                    return new Handlers.CustomExceptionHandler("ISM_4001", new string[] { "Unauthorized to use this endpoint."}).response;
                }

                string loginUser = context.LoginID();

                // Same employee lookup as the POST actions; its RecID identifies whose
                // notifications are cleared.
                OBTATECIntegrationFindBOResponse response = _datatransaction.FindBusinessObject(context, context.SessionKey(), context.ApplicationID(), new IdentityStore(context).CurrentUserTableRef, "LoginId", loginUser);
                if (response.status == "Success")
                {
                    if (!string.IsNullOrEmpty(response.obj?.RecID))
                    {
                        // Register is called before every Resolve, so the push notification
                        // container is set up on each request that reaches this point.
                        HEAT.WebUI.PushNotification.IoCPushNotificationBuilder.Register();
                        HEAT.WebUI.PushNotification.IoCPushNotificationBuilder.Resolve<ServiceManager.Platform.Shared.Contract.PushNotifications.INotificationCorner>()
                            .ClearAllNotifications(response.obj.RecID, context);
                        // Success returns 204 No Content with an empty body.
                        HttpResponseMessage resultMsg = Request.CreateResponse(HttpStatusCode.NoContent);
                        return this.ResponseMessage(resultMsg);
                    }
                }
                // Reached when the user lookup does not report "Success" or returns no RecID;
                // nothing is cleared in that case.
                return new Handlers.CustomExceptionHandler("ISM_5000", new string[] { "unable to find the user details." }).response;
            }
            catch (Exception ex)
            {
                return new Handlers.CustomExceptionHandler("ISM_5000", new string[] { ex.Message }).response;
            }
        }
        /// <summary>
        /// Follows the same path as Post, but writes through the biometric helper and sets
        /// ivnt_BioMetricToken itself. A body without that key gets a newly generated encrypted
        /// token; a body with it, whatever its value, clears the stored token.
        /// </summary>
        [HttpPost]
        public IHttpActionResult EnableBioMetricAuthentication()
        {
            // here get device details and the ism mobile user details
            string objectFullName = (string)Request.Properties["ODataDataSource"];
            ISessionContext context = (ISessionContext)Request.Properties[ContextConst.SessionContext];

            string contentString = Request.Content.ReadAsStringAsync().Result;
            try
            {
                if (string.IsNullOrWhiteSpace(objectFullName))
                {
                    return new Handlers.CustomExceptionHandler("ISM_4000").response;
                }
                if (string.IsNullOrWhiteSpace(contentString))
                {
                    return new Handlers.CustomExceptionHandler("ISM_4000").response;
                }
                if (context == null)
                {
                    return new Handlers.CustomExceptionHandler("ISM_4001").response;
                }

                #region Parse Request
                ObjectCommandData boData = new ObjectCommandData()
                {
                    Fields = new List<ObjectCommandDataFieldValue>()
                };
                boData.ObjectType = objectFullName.Contains("#") ? objectFullName : objectFullName + "#";

                Dictionary<string, object> keyValuePairs = new Dictionary<string, object>();

                JavaScriptSerializer JSserializer = new JavaScriptSerializer();
                keyValuePairs = JSserializer.Deserialize<Dictionary<string, object>>(contentString);
                string[] necFields = new string[] { "ivnt_DeviceId" };



                if (objectFullName.ToLower() != "ivnt_mobiledeviceregistration" || !keyValuePairs.ContainsKey("ivnt_DeviceId"))
                {
                    return new Handlers.CustomExceptionHandler("ISM_4000", new string[] { "Un-authorized to access this endpoint." }).response;
                }

                //necessary check with technical field 'DeviceId'
                IRequestResponse validateResponse = necFields.IsValidRequest(keyValuePairs);
                if (validateResponse.status.ToLower() != "success")
                {
                    return new Handlers.CustomExceptionHandler("ISM_4000", new string[] { validateResponse.message }).response;
                }
                #endregion

                #region
                if (keyValuePairs != null)
                {
                    // Records whether the client sent ivnt_BioMetricToken; this alone decides
                    // between issuing a token and clearing it.
                    bool isBiometricSent = false;
                    // add keyvalue pairs to object data
                    foreach (KeyValuePair<string, object> keyValue in keyValuePairs)
                    {
                        // check let if this has biometrictoken
                        if (keyValue.Key != "ivnt_BioMetricToken")
                        {
                            if (!IsServerAssignedField(keyValue.Key))
                            {
                                boData.Fields.Add(new ObjectCommandDataFieldValue() { Name = keyValue.Key, Value = keyValue.Value?.ToString() });
                            }
                        }
                        else
                        {
                            isBiometricSent = true;
                        }
                    }
                    // Find the Employee login details
                    string loginId = context.LoginID();
                    OBTATECIntegrationFindBOResponse response = _datatransaction.FindBusinessObject(context, context.SessionKey(), context.ApplicationID(), new IdentityStore(context).CurrentUserTableRef, "LoginId", loginId);
                    if (response.status == "Success")
                    {
                        if (!string.IsNullOrEmpty(response.obj?.RecID))
                        {
                            string biomtricToken = string.Empty;
                            ICenternalConfig configHelper = new CentralConfigHelper();
                            // add employee RecId to object data
                            boData.Fields.Add(new ObjectCommandDataFieldValue() { Name = "ivnt_EmpID", Value = loginId });
                            boData.Fields.Add(new ObjectCommandDataFieldValue() { Name = "ivnt_EmpLink", Value = response.obj?.RecID });
                            if (!isBiometricSent)
                            {
                                // generate new token 
                                biomtricToken = Guid.NewGuid().ToString() + "$" + loginId + "$" + Convert.ToString((DateTime.Now).AddDays(Convert.ToInt32(ConfigurationManager.AppSettings["BioMetricTokenExpiryDays"])).Ticks);
                                // kept and handed out encrypted: biometric sign-in compares the token as stored, then decrypts it for its expiry
                                boData.Fields.Add(new ObjectCommandDataFieldValue() { Name = "ivnt_BioMetricToken", Value = configHelper.EncryptData(biomtricToken, context.ApplicationID()) });

                            }
                            else
                            {
                                // clear the existing token to deactivate the biometric login
                                boData.Fields.Add(new ObjectCommandDataFieldValue() { Name = "ivnt_BioMetricToken", Value = null});
                            }
                            // Encrypted the same way as in Post, so both actions find the same
                            // registration for one device.
                            string deviceId = configHelper.EncryptData(keyValuePairs["ivnt_DeviceId"].ToString(), context.ApplicationID());
                            // the registration keeps the device ID encrypted, as it is looked up (here and at biometric sign-in)
                            boData.Fields.First(f => f.Name == "ivnt_DeviceId").Value = deviceId;
                            OBTATECIntegrationFindBOResponse findDeviceResponse = _datatransaction.FindBusinessObject(context, context.SessionKey(), context.ApplicationID(), boData.ObjectType, "ivnt_DeviceId", deviceId);
                            ODataPath path = Request.ODataProperties().Path;
                            IEdmModel edmModel = Request.GetModel();
                            IEdmEntityObject responseObject = null;
                            //Update Record 
                            switch (findDeviceResponse.status)
                            {
                                case "Success":
                                    // Update existing record
                                    boData.ObjectId = findDeviceResponse.obj.RecID.ToUpper().Trim('\'');
                                    // Uses _enablehelper rather than _upserthelper, so updates and
                                    // inserts here go through the biometric operation and its
                                    // error message.
                                    responseObject = _enablehelper.UpdateOperationForUpsert(context, boData, path, edmModel);
                                    if (responseObject != null)
                                    {
                                        
                                        HttpResponseMessage updatedResult = Request.CreateResponse(HttpStatusCode.OK, responseObject);
                                        return this.ResponseMessage(updatedResult);
                                    }
                                    else
                                        return new Handlers.CustomExceptionHandler("ISM_4000", _enablehelper.GetExceptionMessage()).response;

                                case "Error":
                                    return new Handlers.CustomExceptionHandler("ISM_5000").response;

                                case "NotFound":
                                    // insert case
                                    responseObject = _enablehelper.InsertOperationForUpsert(context, boData, path, edmModel);
                                    // A device registered here for the first time gets the
                                    // employee fields and token value in one new record, returned
                                    // with 201 Created.
                                    if (responseObject != null)
                                    {
                                        HttpResponseMessage insertResult = Request.CreateResponse(HttpStatusCode.Created, responseObject);
                                        return this.ResponseMessage(insertResult);
                                    }
                                    else
                                        return new Handlers.CustomExceptionHandler("ISM_4000", _enablehelper.GetExceptionMessage()).response;

                                default:
                                    return new Handlers.CustomExceptionHandler("ISM_5000", new string[] { "Unable to Upsert record" }).response;
                            }
                        }
                    }
                    // Reached when the employee lookup fails; no token is issued or cleared.
                    return new Handlers.CustomExceptionHandler("ISM_4000", new string[] { "Unable to find the Employee Details" }).response;
                }
                return new Handlers.CustomExceptionHandler("ISM_4000", new string[] { "Unable to find the businessobject" }).response;
            }
            #endregion
            catch (Exception ex)
            {
                return new Handlers.CustomExceptionHandler("ISM_5000", new string[] { ex.Message }).response;
            }

        }
    }
}
