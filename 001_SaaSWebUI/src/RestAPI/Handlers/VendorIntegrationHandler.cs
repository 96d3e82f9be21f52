/*
 * Places purchase orders for a requisition with an external vendor over REST, and keeps each
 * tenant's vendor integration settings. PlaceOrderwithVendor drives the order path: it checks the
 * EnableVendorIntegration feature, loads line rows with GetPODetails, adds delivery addresses in
 * GetVendorOrderDBModels and validates them. It then loads token settings from cache or the config
 * table, builds one payload with GetVendorRequestData and sends it through PlaceOrderRequest and
 * RestResponseWithPolicy, after which it writes status, journal and dashboard rows. Every method
 * needs SessionContext for the tenant id and for database connections, and all of them append to
 * the per-instance _logProperties dictionary. Cache keys are prefixed with the tenant id: bearer
 * tokens, token settings and the config list. The insert, update and list methods encrypt and
 * decrypt client credentials with the tenant-scoped config service, and they mask the secret when
 * listing.
 */
using Autofac;
using DataLayer;
using DataLayer.Features;
using FluentValidation;
using FrontRange.Integration.Adapter.Helper;
using HEAT.Cache;
using HEAT.Cache.Extensions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Polly;
using Polly.Wrap;
using SaaS.WebUI.RestAPI.Container;
using SaaS.WebUI.RestAPI.Exceptions;
using SaaS.WebUI.RestAPI.Helpers;
using SaaS.WebUI.RestAPI.Interfaces;
using SaaS.WebUI.RestAPI.Model;
using ServiceManager.Logging;
using ServiceManager.Service.Common;
using ServiceManager.ServiceHelpers;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using static SaaS.WebUI.RestAPI.Container.IoCBuilder;
using IConfigServiceAPI = CentralConfig.Contract.IConfigServiceAPI;
using Connection = DataLayer.Connection;
using Query = DataLayer.Query;
using Table = DataLayer.QuerySyntax.Table;

namespace SaaS.WebUI.RestAPI.Handlers
{
    public partial class VendorIntegrationHandler : IVendorIntegrationHandler
    {
        /// <summary>
        /// REST adapter used both to build requests (CreateRequest) and to read typed responses
        /// (GetResponse). The default constructor creates an APIAdapterBase, and the test
        /// constructor injects one. RestResponseWithPolicy builds requests with this field but
        /// sends them through its own adapterBase parameter.
        /// </summary>
        public IAPIAdapterBase _adapterBase;
        /// <summary>
        /// Built once, when the type is first used, and shared by all instances. The _apiTelemetry
        /// field initializer resolves from it, so the container must be able to supply
        /// IApiTelemetry before any handler can be constructed.
        /// </summary>
        public static IContainer container = GetContainer();

        /// <summary>
        /// Error logger. Every catch block in this class goes through it with
        /// SubSystemID.BACKGROUND_JOBS, whichever path raised the error.
        /// </summary>
        public readonly LogAccess _logAccess = new LogAccess();
        /// <summary>
        /// Stored procedure that returns one row per purchase order line item for a requisition
        /// number; GetPODetails maps each row to a VendorOrderDBModel.
        /// </summary>
        public const string GetPODetails_SPName = "SP_Get_SR_PO_LineItems_Details";
        /// <summary>
        /// Stored procedure that AddNotesinAssetRequest runs with the parameters from
        /// GetJournalDBParams.
        /// </summary>
        public const string UpdateJournal_SPName = "Update_Journal_with_Vendor_Response";
        /// <summary>
        /// Stored procedure that UpsertVendorRequest runs with the parameters from
        /// GetVendorRequestDBParams.
        /// </summary>
        public const string Upsert_Vendor_Request_SPName = "sp_upsert_vendor_requests";
        /// <summary>
        /// True only when the test constructor sets it. While set, telemetry server events are
        /// skipped, and so is the error log in the token method's WebException handler.
        /// </summary>
        private readonly bool _isTestCaseOverrideReqd;

        /// <summary>
        /// Prefix of the bearer-token cache key, whose full form is prefix-tenant-vendor. For
        /// tenant T1 and vendor V1 the key is "VendorJWTKey-T1-V1". The token method reads and
        /// writes this key, and RestResponseWithPolicy deletes it on a 401 response.
        /// </summary>
        public readonly string _jwtCacheKey = "VendorJWTKey";
        /// <summary>
        /// Prefix of the cache key for the token request settings (VendorTokenRequestDTO), built
        /// the same way as the token key. PlaceOrderwithVendor fills it for 24 hours, and
        /// UpdateVendorIntegrationConfig deletes it for one vendor name.
        /// </summary>
        public readonly string _vendorConfigCacheKey = "VendorConfigKey";
        public readonly IApiTelemetry _apiTelemetry = container.Resolve<IApiTelemetry>();
        /// <summary>
        /// Shared by every method on the instance. Entries are added with TryAdd, so only the first
        /// value written under a key is kept. A second order placed on the same instance therefore
        /// keeps the first call's values for keys such as "vendorResponse".
        /// </summary>
        public Dictionary<string, string> _logProperties;

        /// <summary>
        /// Callers can replace the dictionary. PlaceOrderwithVendor expects it to already hold a
        /// "LogId" entry when it starts.
        /// </summary>
        public Dictionary<string, string> LogProperties { get => _logProperties; set => _logProperties = value; }
        /// <summary>
        /// Must be set before any data, cache or feature method is called. ApplicationID() supplies
        /// the tenant id used in cache keys and encryption, and the value is passed to every
        /// Connection.
        /// </summary>
        public ISessionContext SessionContext { get; set; }

        /// <summary>
        /// Returned by UpdateVendorIntegrationConfig after the update statement runs.
        /// </summary>
        public const string Configuration_Update_Success_Message = "Vendor Configuration updated successfully";
        /// <summary>
        /// Returned by InsertVendorIntegrationConfig after the insert executes.
        /// </summary>
        public const string Configuration_Insert_Success_Message = "Vendor Configuration added successfully";
        /// <summary>
        /// Returned by insert and update when the feature key exists but its state is not ACTIVE. A
        /// missing key instead returns false with an empty message.
        /// </summary>
        public const string Vendor_Configuration_NotAllowed_Message = "Vendor Configuration feature is not enabled for the tenant.";
        /// <summary>
        /// Character pool that GetRandomString draws from. Its output replaces the client secret in
        /// listed configurations.
        /// </summary>
        private const string Random_ClientSecret_ToReturn = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789!@#$%^&*()_+=";

        /// <summary>
        /// Used at run time. The test-only flag keeps its default of false, so telemetry and error
        /// logging both run.
        /// </summary>
        public VendorIntegrationHandler()
        {
            // A fresh adapter per handler, so no adapter state is shared between instances.
            _adapterBase = new APIAdapterBase();
            // Starts with an empty log dictionary. Callers of PlaceOrderwithVendor must add
            // "LogId" to it, or to a dictionary they assign, before the call.
            LogProperties = new Dictionary<string, string>();
        }

        /// <summary>
        /// This Constructor is used only for Testing purpose.
        /// </summary>
        /// <param name="adapterBase">Ignore this initializer. Used for internal testing.</param>
        /// <param name="isTestCaseOverride">Ignore this initializer. Used for internal testing.</param>
        public VendorIntegrationHandler(IAPIAdapterBase adapterBase, bool isTestCaseOverride)
        {
            // Setting the flag suppresses telemetry server events, which would otherwise need a
            // working telemetry backend.
            _isTestCaseOverrideReqd = isTestCaseOverride;
            // The injected adapter lets request creation and responses be controlled in tests.
            // Note that RestResponseWithPolicy still sends through the adapter passed to it as an
            // argument.
            _adapterBase = adapterBase;
            LogProperties = new Dictionary<string, string>();
        }

        /// <summary>
        /// To get auth token if token is not available in cache
        /// </summary>
        public async Task<VendorTokenResponseDTO> GetTokenfromCDW(VendorTokenRequestDTO vendorTokenRequest, CancellationToken cancellationToken)
        {
            // Returns the cached token if it has an access token. Otherwise it posts the client
            // credentials to TokenApi. On a 200 whose body has no Error, it caches the token for
            // its reported lifetime and returns it. On a 200 that carries an Error, it throws a
            // WebException, which the catch below rethrows as HttpRequestFailureException. Any
            // other status returns a DTO with Error and StatusCode set and no AccessToken, which
            // PlaceOrderwithVendor treats as a failed line.
            var tenantId = SessionContext.ApplicationID();
            // Only vendor name, PO number and token URL go into the log properties. The client id
            // and secret are left out.
            _logProperties.TryAdd("GetTokenfromCDW", JsonConvert.SerializeObject(new { vendorTokenRequest.VendorName, vendorTokenRequest.PONumber, vendorTokenRequest.TokenApi }));

            // A miss leaves tokenResponse null, and a cached entry without an access token counts
            // as a miss as well.
            HeatCacheController.Cache.TryGetValue(_jwtCacheKey + "-" + tenantId + "-" + vendorTokenRequest.VendorName, out VendorTokenResponseDTO tokenResponse);

            if (string.IsNullOrEmpty(tokenResponse?.AccessToken))
            {
                try
                {
                    // The token endpoint is sent a form-encoded body.
                    var headerParams = new Dictionary<string, string>
                    {
                        {"Content-Type", "application/x-www-form-urlencoded" }
                    };

                    // Client-credentials values come from the decrypted configuration row. They go
                    // to CreateRequest as its parameter dictionary, and the body argument is null.
                    var urlParams = new Dictionary<string, string>
                    {
                        {"client_id", vendorTokenRequest.ClientId },
                        {"client_secret", vendorTokenRequest.ClientSecret },
                        {"grant_type", vendorTokenRequest.GrantType}
                    };

                    var restApiString = vendorTokenRequest.TokenApi;
                    var restRequest = _adapterBase.CreateRequest(restApiString, RestSharp.Method.Post, headerParams, urlParams, null);

                    // Timing wraps only the HTTP call, so the reported duration leaves out request
                    // building and deserialization.
                    DateTime startDate = DateTime.UtcNow;
                    var restResponse = await _adapterBase.GetAPIResponseAsync(restRequest, cancellationToken).ConfigureAwait(false);
                    TimeSpan duration = DateTime.UtcNow - startDate;

                    // Tracked for every outcome, success or failure, with the status code as text.
                    _apiTelemetry.PushTrackRequest("GetTokenfromCDW", tenantId, "AppServerCore", startDate, duration, restResponse?.StatusCode.ToString(), true);

                    if (restResponse.StatusCode == System.Net.HttpStatusCode.OK)
                    {
                        // Logged under TryAdd, so on a reused handler only the first token
                        // creation time is kept.
                        _logProperties.TryAdd("TokenCreationRequest", DateTime.UtcNow.ToString());

                        // Deserializes the 200 body. If that yields null, nothing is cached and
                        // the null is returned at the end of the method.
                        tokenResponse = _adapterBase.GetResponse<VendorTokenResponseDTO>(restResponse);
                        _logProperties.TryAdd("TokenCreationResponse", "Received");

                        // Skipped under the test flag, because it needs SessionContext and a
                        // telemetry sink.
                        if (!_isTestCaseOverrideReqd)
                        {
                            _apiTelemetry.PushServerEvent(SessionContext, nameof(VendorIntegrationHandler), nameof(GetTokenfromCDW), _logProperties, restResponse.StatusCode);
                        }

                        // A null DTO falls through without caching. Callers then see a null token
                        // and take their failure branch.
                        if (tokenResponse != null)
                        {
                            // An empty Error means success. The token is cached only in this
                            // branch.
                            if (string.IsNullOrEmpty(tokenResponse?.Error))
                            {
                                _logProperties.TryAdd("TokenCachedfrom", DateTime.UtcNow.ToString());
                                // Equals TokenExpiryDuration in seconds, so a value of 3600 gives
                                // a one-hour cache lifetime. The cached token disappears about
                                // when the vendor stops accepting it.
                                TimeSpan SessionDuration = DateTime.Now.AddSeconds(tokenResponse.TokenExpiryDuration) - DateTime.Now;
                                // Same key format as the lookup above, so the next call for this
                                // tenant and vendor returns the cached token.
                                HeatCacheController.Cache.Insert(_jwtCacheKey + "-" + tenantId + "-" + vendorTokenRequest.VendorName, tokenResponse, SessionDuration);
                            }
                            else
                            {
                                // The vendor's error text is kept in the log properties before the
                                // exception is raised.
                                _logProperties.TryAdd("TokenCreationErrorMessage", tokenResponse.Error);
                                // Caught by the WebException handler at the end of this method,
                                // which wraps it with vendor and PO context.
                                throw new WebException(tokenResponse.Error);
                            }
                        }
                    }
                    else
                    {
                        // Non-200 responses are returned as data rather than thrown, and nothing
                        // is cached, so the next call tries the token endpoint again.
                        var result = new VendorTokenResponseDTO();
                        // An HTML body containing "Access Denied" is answered with a fixed
                        // configuration message, and the raw body is sent to telemetry and the
                        // error log. Any other failure carries the transport exception message, if
                        // there is one.
                        if (restResponse?.ContentType?.ToLower() == "text/html" && restResponse.Content.Contains("Access Denied"))
                        {
                            result.Error = "Request failed with status code Forbidden for the API 'https://pre-prod-apihub.cdw.com/v2/oauth/ClientCredentialAcessToken', Please check the configuration.";
                            result.StatusCode = restResponse.StatusCode.ToString();
                            _apiTelemetry.PushServerEvent(SessionContext, nameof(VendorIntegrationHandler), nameof(GetTokenfromCDW), _logProperties, restResponse.Content);
                            _logAccess.LogError(SubSystemID.BACKGROUND_JOBS, LoggingContext.FromSessionContext(SessionContext), restResponse.Content);
                            tokenResponse = result;
                        }
                        else
                        {
                            result.Error = restResponse?.ErrorException?.Message;
                            result.StatusCode = restResponse.StatusCode.ToString();
                            tokenResponse = result;
                        }

                        return tokenResponse;
                 
                    }
                }
                catch (WebException ex)
                {
                    // Names the vendor and PO number, so the wrapped error can be traced to one
                    // requisition.
                    var exceptionMessage = "Unable to get credentials from Vendor " + vendorTokenRequest.VendorName + " - PO Number " + vendorTokenRequest.PONumber + ". Request failed with error message : " + ex.Message + " ";
                    // Error logging here is skipped under the test flag. The rethrow below happens
                    // in both modes.
                    if (!_isTestCaseOverrideReqd)
                    {
                        _logAccess.LogError(SubSystemID.BACKGROUND_JOBS, LoggingContext.FromSessionContext(SessionContext), exceptionMessage);
                    }
                    // Only WebException is translated. Any other exception from the adapter leaves
                    // this method unchanged.
                    throw new HttpRequestFailureException(exceptionMessage, ex);
                }
            }
            // Reached with either the cached token or the token that was just fetched and cached.
            return tokenResponse;
        }

        /// <summary>
        /// To call CDW API to place order 
        /// </summary>
        /// <param name="vendorOrderDBModel">vendor order details list</param>
        /// <param name="orderRequest">vendor order request dto</param>
        /// <param name="bearerToken">Token from Cache</param>
        /// <param name="vendorTokenRequest">configuration details</param>
        public async Task<VendorOrderResponseDTO> PlaceOrderRequest(VendorOrderDBModel vendorOrderDBModel, VendorOrderCreationRequestDTO orderRequest,
            VendorTokenResponseDTO bearerToken, VendorTokenRequestDTO vendorTokenRequest, CancellationToken cancellationToken, string logId)
        {
            // Writes a request audit entry, sends the order through the retry policies and writes
            // a response audit entry, tagged OrderPlaced for a 200 and OrderFailed otherwise. The
            // body is deserialized whatever the status. A 400 is returned by the policy rather
            // than thrown, so the vendor's error payload reaches the caller as a
            // VendorOrderResponseDTO. Exceptions, including those left after retries run out, are
            // logged and wrapped with vendor and PO context.
            try
            {
                // The serialized payload is audited before sending, so a request that fails in
                // transport still has its request entry.
                AddAuditLogs(vendorOrderDBModel, JsonConvert.SerializeObject(orderRequest), logId, "PlaceOrder", "Request");
                _logProperties.TryAdd("PlaceOrderInitiated", "PlaceOrderRequest");
                var restResponse = await RestResponseWithPolicy(_adapterBase, vendorTokenRequest, bearerToken, orderRequest, cancellationToken).ConfigureAwait(false);
                _logProperties.TryAdd("PlaceOrderResponseReceived", restResponse.StatusCode.ToString());
                // The whole RestSharp response object, content included, is serialized into the
                // log properties.
                _logProperties.TryAdd("PlaceOrderResponse", JsonConvert.SerializeObject(restResponse));

                if (!_isTestCaseOverrideReqd)
                {
                    _apiTelemetry.PushServerEvent(SessionContext, nameof(VendorIntegrationHandler), nameof(PlaceOrderRequest), _logProperties, restResponse.StatusCode);
                }

                // Only 200 is tagged as placed. Other success codes are audited as OrderFailed but
                // still deserialized and returned.
                if (restResponse.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    _logProperties.TryAdd("PlaceOrderResponseStatus", "OrderPlaced");
                    AddAuditLogs(vendorOrderDBModel, restResponse.Content, logId, "OrderPlaced", "Response");
                }
                else
                {
                    _logProperties.TryAdd("PlaceOrderResponseStatus", "OrderFailed");
                    AddAuditLogs(vendorOrderDBModel, restResponse.Content, logId, "OrderFailed", "Response");
                }
                // The caller decides the outcome from the deserialized StatusCode, not from the
                // HTTP status.
                return _adapterBase.GetResponse<VendorOrderResponseDTO>(restResponse);
            }
            catch (Exception ex)
            {
                // Both vendor name and PO number come from the token settings object, whose
                // PONumber PlaceOrderwithVendor set when it was first cached.
                var exceptionMessage = "Unable to place order with Vendor " + vendorTokenRequest.VendorName + " - PO Number " + vendorTokenRequest.PONumber + ". Status Description : " + ex.Message;
                _logAccess.LogError(SubSystemID.BACKGROUND_JOBS, LoggingContext.FromSessionContext(SessionContext), ex.Message);
                throw new HttpRequestFailureException(exceptionMessage, ex);
            }
        }

        /// <summary>
        /// To get the required config values from configuration Table VendorIntegrationConfig
        /// </summary>
        /// <returns>
        /// token request data transfer objects with required values
        /// </returns>
        public VendorTokenRequestDTO GetVendorTokenRequestParams()
        {
            // Reads every row of vendorintegrationconfig with no filter. Each row overwrites the
            // same DTO, so the last row returned wins. Client id and secret are decrypted with the
            // tenant id. With no rows the method returns null, and PlaceOrderwithVendor turns that
            // into VendorRequestFailureException. PONumber is left unset; the caller fills it in.
            try
            {
                using (var conn = new Connection(SessionContext))
                {
                    // Tenant-scoped encryption service. The same service encrypts these columns in
                    // InsertVendorIntegrationConfig and UpdateVendorIntegrationConfig.
                    IConfigServiceAPI config = ServiceFactory.GetService<IConfigServiceAPI>();
                    var tenant = SessionContext.ApplicationID();
                    var query = new Query();
                    query.Connection = conn;

                    query.AddTable(new Table("vendorintegrationconfig", "v1"));
                    query.AddFields("v1.customerId", "v1.customerName", "v1.clientId", "v1.clientSecret", "v1.tokenUrl", "v1.orderApiUrl", "v1.vendorName");

                    // Used only to test for at least one row. The loop below enumerates the query
                    // again to read the values.
                    var recs = query.FirstOrDefault();

                    var response = new VendorTokenRequestDTO();
                    if (recs != null) // to avoid error when no config is exists
                    {
                        foreach (var rec in query)
                        {
                            response.CustomerId = rec.tf["v1.customerId"].FetchString();
                            response.CustomerName = rec.tf["v1.customerName"].FetchString(); ;
                            // Stored encrypted per tenant, so decryption needs the same tenant id
                            // used when the row was written.
                            response.ClientId = config.Decrypt(rec.tf["v1.clientId"].FetchString(), tenant);
                            response.ClientSecret = config.Decrypt(rec.tf["v1.clientSecret"].FetchString(), tenant);
                            response.TokenApi = rec.tf["v1.tokenUrl"].FetchString();
                            response.OrderAPI = rec.tf["v1.orderApiUrl"].FetchString();
                            response.VendorName = rec.tf["v1.vendorName"].FetchString();
                            // Carries the tenant along with the settings once they are placed in
                            // the cache.
                            response.TenantId = tenant;
                        }

                        return response;
                    }
                }
            }
            catch (Exception e)
            {
                // Logged and rethrown, so a database or decryption failure stops the order instead
                // of returning null.
                _logAccess.LogError(SubSystemID.BACKGROUND_JOBS, LoggingContext.FromSessionContext(SessionContext), e, "Error retrieving token creation information");
                throw;

            }
            // Reached only when the table is empty.
            return null;
        }

        /// <summary>
        /// Retrieve PO data required to place order with vendor using requisition number.
        /// </summary>
        /// <returns>
        /// List of VendorOrderDBModel with purchase order details, contact details, LineitemDetails fetched from DB.
        /// </returns>
        public List<VendorOrderDBModel> GetPODetails(string requisitionNumber)
        {
            // Runs the PO details stored procedure for one requisition and returns one model per
            // result row, which is one per line item. The list is empty when no rows match.
            // Convert.ToString turns database nulls into empty strings, which the validator later
            // reports as empty. Address fields are not filled here; GetVendorOrderDBModels adds
            // them.
            try
            {
                List<VendorOrderDBModel> vendorOrderDBModelList = new List<VendorOrderDBModel>();
                using (Connection connection = new Connection(SessionContext))
                {
                    using (DbCommand command = connection.CreateCommand())
                    {
                        // A stored procedure call. The command text is the procedure name, not
                        // SQL.
                        command.CommandType = CommandType.StoredProcedure;
                        command.CommandText = GetPODetails_SPName;

                        DbParameter dbParameter = command.CreateParameter();
                        dbParameter.ParameterName = "@requisitionNumber";
                        dbParameter.Direction = ParameterDirection.Input;
                        dbParameter.DbType = DbType.String;
                        // Passed as a typed input parameter rather than joined into the command
                        // text.
                        dbParameter.Value = requisitionNumber;
                        command.Parameters.Add(dbParameter);

                        // The connection is opened only after the command is fully built, and the
                        // using blocks close it.
                        connection.Open();
                        var reader = command.ExecuteReader();
                        // Columns are read by name. A result set without one of these columns
                        // throws from the reader indexer and goes to the catch.
                        while (reader.Read())
                        {
                            VendorOrderDBModel vendorOrderDBModel = new VendorOrderDBModel()
                            {
                                DateSubmitted = Convert.ToString(reader["DateSubmitted"]),
                                PONumber = Convert.ToString(reader["PONumber"]),
                                RequisitionNumber = Convert.ToString(reader["RequisitionNumber"]),
                                POStatus = Convert.ToString(reader["POStatus"]),
                                Currency = Convert.ToString(reader["Currency"]),
                                POAmount = Convert.ToString(reader["POAmount"]),
                                Vendor = Convert.ToString(reader["Vendor"]),
                                SRNo = Convert.ToString(reader["SRNo"]),
                                FirstName = Convert.ToString(reader["FirstName"]),
                                LastName = Convert.ToString(reader["LastName"]),
                                CostPerUnit = Convert.ToString(reader["CostPerUnit"]),
                                AssetSubType = Convert.ToString(reader["AssetSubType"]),
                                ItemName = Convert.ToString(reader["ItemName"]),
                                ItemModel = Convert.ToString(reader["ItemModel"]),
                                PartNumber = Convert.ToString(reader["PartNumber"]),
                                Quantity = Convert.ToString(reader["Quantity"]),
                            };
                            vendorOrderDBModelList.Add(vendorOrderDBModel);
                        }
                        // Closed before the using blocks dispose the command and connection.
                        reader.Close();
                    }
                }

                return vendorOrderDBModelList;
            }
            catch (Exception ex)
            {
                // Logged with the requisition number and rethrown, so the caller gets the original
                // exception.
                _logAccess.LogError(SubSystemID.BACKGROUND_JOBS, LoggingContext.FromSessionContext(SessionContext), ex, $"Error retrieving Purchase Order details for Requisition Number: {requisitionNumber}");
                throw;
            }
        }
        /// <summary>
        /// Validates one enriched order line. All values are strings, so the zero checks compare
        /// text: Convert.ToString(0) is "0", so "0" fails while "0.00" passes. FluentValidation
        /// attaches WithMessage only to the rule just before it. An empty POAmount therefore
        /// produces the library's default not-empty message, while "0" produces the custom text.
        /// Rules keep running after a failure, so one field can add two messages.
        /// </summary>
        public class OrderRequestValidator : AbstractValidator<VendorOrderDBModel>
        {
            public OrderRequestValidator()
            {
                // An empty date fails both NotEmpty and BeAValidDate. The custom text is attached
                // only to the BeAValidDate failure.
                RuleFor(x => x.DateSubmitted).NotEmpty().Must(BeAValidDate)
                    .WithMessage("PO Submitted Date value is empty.");
                RuleFor(x => x.PONumber).NotEmpty().WithMessage("PO Number is empty");
                RuleFor(x => x.Currency).NotEmpty().WithMessage("Currency code is empty");
                RuleFor(x => x.POAmount).NotEmpty().NotEqual(Convert.ToString(0))
                    .WithMessage("Purchase Order Amount is empty or equal to 0");
                RuleFor(x => x.SRNo).NotEmpty().WithMessage("Service Request number is empty");
                // Quantity is checked only for empty or "0". GetVendorRequestData later converts
                // it to an integer, so a value like "1.5" passes here and fails there.
                RuleFor(x => x.Quantity).NotEmpty().NotEqual(Convert.ToString(0)).WithMessage("Line Item quantity is empty");
                RuleFor(x => x.PartNumber).NotEmpty().WithMessage("Part Number is empty");
                RuleFor(x => x.ItemModel).NotEmpty().WithMessage("Item Model is empty");
                RuleFor(x => x.ItemName).NotEmpty().WithMessage("Item Name is empty");
                RuleFor(x => x.CostPerUnit).NotEmpty().NotEqual(Convert.ToString(0)).WithMessage("Cost Per Unit is empty");
                // Address fields are filled by GetVendorOrderDBModels. An empty office
                // configuration leaves them null, and these rules then fail.
                RuleFor(x => x.AddressLine1).NotEmpty().WithMessage("Address Line1 is empty");
                RuleFor(x => x.City).NotEmpty().WithMessage("City is empty");
                RuleFor(x => x.State).NotEmpty().WithMessage("State is empty");
                RuleFor(x => x.Country).NotEmpty().WithMessage("Country is empty");
                RuleFor(x => x.PostalCode).NotEmpty().WithMessage("PostalCode is empty");

            }

            /// <summary>
            /// Parses with the current culture, so whether a text date passes depends on the
            /// server's regional settings. The value is only checked here; the parsed result is not
            /// used.
            /// </summary>
            protected bool BeAValidDate(string date)
            {
                DateTime dateTime;

                if (DateTime.TryParse(date, out dateTime))
                {
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Checks the validation of the request dto 
        /// </summary>
        public (bool, ValidationFailuresData) ValidateOrderRequestParams(List<VendorOrderDBModel> vendorOrders)
        {
            // Runs the validator on every line and collects all messages into one flat list, so
            // the same failure on three lines yields three messages. The boolean becomes false at
            // the first invalid line and stays false. For an empty input it returns true, and
            // ValidationFailures is never assigned here.
            ValidationFailuresData validationFailuresData = new ValidationFailuresData();
            bool isValid = true;
            List<string> validationFailures = new List<string>();
            foreach (var vendorOrder in vendorOrders)
            {
                // A fresh validator for each line.
                OrderRequestValidator validator = new OrderRequestValidator();
                var result = validator.Validate(vendorOrder);
                foreach (var item in result.Errors)
                {
                    validationFailures.Add(item.ErrorMessage);
                }

                // The same list is assigned on every pass, so the result always holds every
                // message gathered so far.
                validationFailuresData.ValidationFailures = validationFailures;

                // A latch: once a line fails, later valid lines cannot set the result back to
                // true.
                if (isValid)
                {
                    isValid = result.IsValid;
                }
            }
            return (isValid, validationFailuresData);
        }

        /// <summary>
        /// Requires the customer, credential, URL and vendor-name fields. Address fields are not
        /// checked, so a configuration without an address passes.
        /// </summary>
        public class VendorConfigRequestValidator : AbstractValidator<VendorIntegrationConfigDto>
        {
            public VendorConfigRequestValidator()
            {
                RuleFor(x => x.CustomerId).NotEmpty().WithMessage("Customer Id value is empty.");
                RuleFor(x => x.CustomerName).NotEmpty().WithMessage("CustomerName value is empty.");
                RuleFor(x => x.ClientId).NotEmpty().WithMessage("Client Id value is empty.");
                RuleFor(x => x.ClientSecret).NotEmpty().WithMessage("ClientSecret value is empty.");
                RuleFor(x => x.TokenUrl).NotEmpty().WithMessage("Token Url value is empty.");
                RuleFor(x => x.OrderApiUrl).NotEmpty().WithMessage("Order Api Url value is empty.");
                RuleFor(x => x.VendorName).NotEmpty().WithMessage("Vendor Name value is empty.");

            }


        }


        /// <summary>
        /// Checks the validation of the request dto 
        /// </summary>
        public (bool, ValidationFailuresData) ValidateVendorConfigParams(VendorIntegrationConfigDto vendorIntegrationConfigDto)
        {
            // Validates a single configuration DTO. isValid starts true, so the returned flag is
            // just the validator's IsValid. Messages are returned in rule order for the caller to
            // join.
            ValidationFailuresData validationFailuresData = new ValidationFailuresData();
            bool isValid = true;
            List<string> validationFailures = new List<string>();
            VendorConfigRequestValidator validator = new VendorConfigRequestValidator();
            var result = validator.Validate(vendorIntegrationConfigDto);
            foreach (var item in result.Errors)
            {
                validationFailures.Add(item.ErrorMessage);
            }

            validationFailuresData.ValidationFailures = validationFailures;

            if (isValid)
            {
                isValid = result.IsValid;
            }

            return (isValid, validationFailuresData);
        }

        /// <summary>
        /// To insert or update entry in VendorOrderRequests table when vendor order is placed/failed.
        /// </summary>
        /// <returns>
        /// Boolean value true
        /// </returns>
        public bool UpsertVendorRequest(VendorOrderDBModel vendorOrderDBModel, VendorOrderResponseDTO orderResponse)
        {
            // Writes or updates the dashboard row for an order line through the upsert stored
            // procedure. Failures are logged and swallowed, so the method returns true whether or
            // not the write succeeded. PlaceOrderwithVendor calls it first with a null response to
            // record the attempt, and again with the vendor's response or a token failure.
            try
            {
                using (Connection connection = new Connection(SessionContext))
                {
                    using (DbCommand command = connection.CreateCommand())
                    {
                        command.CommandType = CommandType.StoredProcedure;
                        command.CommandText = Upsert_Vendor_Request_SPName;
                        // Parameter names and values come from GetVendorRequestDBParams, so adding
                        // a procedure parameter means adding it to that dictionary.
                        foreach (KeyValuePair<string, string> parameter in GetVendorRequestDBParams(vendorOrderDBModel, orderResponse))
                        {
                            DbParameter dbParameter = command.CreateParameter();
                            dbParameter.ParameterName = parameter.Key;
                            dbParameter.Direction = ParameterDirection.Input;
                            dbParameter.DbType = DbType.String;

                            // Null and empty strings are both sent as database NULL. The empty
                            // status used for a null response is therefore stored as NULL.
                            if (string.IsNullOrEmpty(parameter.Value))
                            {
                                dbParameter.Value = DBNull.Value;
                            }
                            else
                            {
                                dbParameter.Value = parameter.Value;
                            }

                            command.Parameters.Add(dbParameter);
                        }

                        connection.Open();
                        // The affected row count is not read, so a write that changes nothing is
                        // not reported.
                        command.ExecuteNonQuery();
                        connection.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                // Not rethrown: a failed dashboard write does not stop the order flow.
                _logAccess.LogError(SubSystemID.BACKGROUND_JOBS, LoggingContext.FromSessionContext(SessionContext), ex, $"Unable to add entry into dashboard for PO Number: {vendorOrderDBModel.PONumber}");
            }
            return true;
        }

        /// <summary>
        /// To get a SR text updated once the Order is placed with vendor.
        /// </summary>
        public bool AddNotesinAssetRequest(VendorOrderDBModel vendorOrderDBModel, VendorOrderResponseDTO orderResponse)
        {
            // Adds a journal memo to the service request naming the vendor and the vendor order
            // reference of the first returned line item. Unlike UpsertVendorRequest, it logs and
            // rethrows on failure. An empty OrderLineItems makes FirstOrDefault return null, and
            // the dereference then throws into that catch.
            try
            {
                // The note text is fixed before the connection opens, so a missing line item fails
                // without touching the database.
                Dictionary<string, string> journalNotes = GetJournalDBParams(vendorOrderDBModel.SRNo, "Request placed with Vendor " + vendorOrderDBModel.Vendor + " Order reference no " + orderResponse.OrderLineItems.FirstOrDefault().CDWOrderReference);
                using (Connection connection = new Connection(SessionContext))
                {
                    using (DbCommand command = connection.CreateCommand())
                    {
                        command.CommandType = CommandType.StoredProcedure;
                        command.CommandText = UpdateJournal_SPName;
                        foreach (KeyValuePair<string, string> parameter in journalNotes)
                        {
                            DbParameter dbParameter = command.CreateParameter();
                            dbParameter.ParameterName = parameter.Key;
                            dbParameter.Direction = ParameterDirection.Input;
                            dbParameter.DbType = DbType.String;

                            // Same NULL mapping as UpsertVendorRequest, so an empty SR number
                            // reaches the procedure as NULL.
                            if (string.IsNullOrEmpty(parameter.Value))
                            {
                                dbParameter.Value = DBNull.Value;
                            }
                            else
                            {
                                dbParameter.Value = parameter.Value;
                            }

                            command.Parameters.Add(dbParameter);
                        }

                        connection.Open();
                        command.ExecuteNonQuery();
                        connection.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                _logAccess.LogError(SubSystemID.BACKGROUND_JOBS, LoggingContext.FromSessionContext(SessionContext), ex, $"Unable to update Asset Request Journal with Vendor Response for PO Number: {vendorOrderDBModel.PONumber}");
                // Rethrown, so in PlaceOrderwithVendor a journal failure ends the whole request
                // through its outer catch.
                throw;
            }
            return true;
        }

        /// <summary>
        /// To populate field value in request dto from DBModel.
        /// </summary>
        public VendorOrderCreationRequestDTO GetVendorRequestData(List<VendorOrderDBModel> vendorOrderDTO, VendorTokenRequestDTO vendorTokenRequest)
        {
            // Groups lines by PO number and builds one request per group. Each group replaces the
            // previous result, so only the last group's request is returned. The header fields
            // come from the group's first line, and each line adds a line item numbered from 1.
            // For rows with PO numbers A, A and B, the result is B's request with one line. An
            // empty input returns null.
            try
            {
                // Groups keep the input order of their first key, so the last group is the PO
                // number that appears last as a new key.
                var groupedVendorOrders = vendorOrderDTO.GroupBy(x => x.PONumber);
                VendorOrderCreationRequestDTO orderCreationRequestDTO = null;
                foreach (var groupedVendorOrder in groupedVendorOrders)
                {
                    orderCreationRequestDTO = new VendorOrderCreationRequestDTO
                    {
                        OrderHeader = new VendorOrderCreationHeaderDTO
                        {
                            Currency = groupedVendorOrder.FirstOrDefault().Currency,
                            CustomerId = vendorTokenRequest.CustomerId,
                            OrderAmount = groupedVendorOrder.FirstOrDefault().POAmount,
                            OrderDate = Convert.ToDateTime(groupedVendorOrder.FirstOrDefault().DateSubmitted).ToString("yyyy-MM-dd"),
                            OrderId = groupedVendorOrder.FirstOrDefault().RequisitionNumber,
                            ShippingAddress = new VendorOrderShippingAddressDTO
                            {
                                FirstName = groupedVendorOrder.First().FirstName,
                                LastName = groupedVendorOrder.First().LastName,
                                Address1 = groupedVendorOrder.FirstOrDefault().AddressLine1,
                                Street = groupedVendorOrder.FirstOrDefault().Street,
                                City = groupedVendorOrder.FirstOrDefault().City,
                                State = groupedVendorOrder.FirstOrDefault().State,
                                PostalCode = groupedVendorOrder.FirstOrDefault().PostalCode,
                                Country = groupedVendorOrder.FirstOrDefault().Country
                            }
                        }
                    };

                    // A new list per group, so the line items of different PO numbers never mix.
                    var lineItems = new List<VendorOrderLineItemsDTO>();
                    // Pre-incremented below, so the first line item is "1", then "2", and so on.
                    var lineNumber = 0;
                    foreach (var currentotem in groupedVendorOrder)
                    {
                        lineItems.Add(new VendorOrderLineItemsDTO
                        {
                            LineNumber = (++lineNumber).ToString(),
                            CDWPartNumber = currentotem.PartNumber,
                            UnitPrice = currentotem.CostPerUnit,
                            Quantity = Convert.ToInt32(currentotem.Quantity)
                        });


                    }
                    orderCreationRequestDTO.OrderLines = lineItems;

                }

                return orderCreationRequestDTO;
            }
            catch (Exception ex)
            {
                // Logged with the first line's PO number, then rethrown.
                _logAccess.LogError(SubSystemID.BACKGROUND_JOBS, LoggingContext.FromSessionContext(SessionContext), ex, $"Error creating request data for vendor for PO Number: {vendorOrderDTO.FirstOrDefault().PONumber}");
                throw;
            }
        }

        /// <summary>
        /// To get params for add/update entry into Journal Table for vendor order failure/success .
        /// </summary>
        public Dictionary<string, string> GetJournalDBParams(string srNo, string journalText)
        {
            // Returns a new parameter set for each call, including a new record id: a GUID in "N"
            // format, 32 hex digits without hyphens. Category, source and creator are fixed text.
            return new Dictionary<string, string>
            {
                { "@srno", srNo },
                { "@journaltext", journalText },
                { "@journalCategory", "Memo" },
                { "@journalsource", "Other" },
                { "@recid", Guid.NewGuid().ToString("N") },
                { "@createdby", "InternalServices" }
            };
        }

        /// <summary>
        /// To get params for add/update entry into VendorOrderRequests Table for vendor order placed/failed.
        /// </summary>
        public Dictionary<string, string> GetVendorRequestDBParams(VendorOrderDBModel vendorOrderDBModel, VendorOrderResponseDTO orderResponse)
        {
            // Converts the submitted date using the current culture. The format below does not
            // pad, so a single-digit month, day, hour, minute or second is written as one digit.
            var dt = Convert.ToDateTime(vendorOrderDBModel.DateSubmitted);
            var orderDateTime = string.Format("{0}-{1}-{2} {3}:{4}:{5}", dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute, dt.Second);

            // Keys are the stored procedure parameter names that UpsertVendorRequest passes
            // through unchanged.
            Dictionary<string, string> vendoOrderDetails = new Dictionary<string, string>();
            vendoOrderDetails.Add("@currencycode", vendorOrderDBModel.Currency);
            vendoOrderDetails.Add("@orderamount", vendorOrderDBModel.POAmount);
            vendoOrderDetails.Add("@orderdate", orderDateTime);
            vendoOrderDetails.Add("@ponumber", vendorOrderDBModel.PONumber);
            vendoOrderDetails.Add("@srnumber", vendorOrderDBModel.SRNo);
            // Three cases. A null response gives an empty status, stored as NULL. A "RECEIVED"
            // status, in any letter case, gives OrderRequested. Anything else gives OrderFailed
            // with the serialized StatusMessage as the error description.
            if (orderResponse != null)
            {
                // orderResponse.StatusCode has value 'Received' for a successful order creation request.
                if (orderResponse.StatusCode.ToString().Equals("RECEIVED", StringComparison.CurrentCultureIgnoreCase))
                {
                    vendoOrderDetails.Add("@status", "OrderRequested");
                    vendoOrderDetails.Add("@errordescription", orderResponse?.ErrorMessage);
                }
                else
                {
                    vendoOrderDetails.Add("@status", "OrderFailed");
                    orderResponse?.StatusMessage.ToString();
                    // StatusMessage is serialized as JSON, so an array of vendor errors is stored
                    // as JSON array text.
                    vendoOrderDetails.Add("@errordescription", JsonConvert.SerializeObject(orderResponse.StatusMessage));
                }
            }
            else
            {
                // This branch is taken by PlaceOrderwithVendor's first call, which records the
                // attempt before any vendor response exists.
                vendoOrderDetails.Add("@status", "");
                vendoOrderDetails.Add("@errordescription", orderResponse?.ErrorMessage);
            }
            vendoOrderDetails.Add("@vendor", vendorOrderDBModel.Vendor);
            // Null-safe all the way through: with no response or no line items, the reference is
            // sent as NULL.
            vendoOrderDetails.Add("@vendorreferencenumber", orderResponse?.OrderLineItems?.FirstOrDefault()?.CDWOrderReference);
            return vendoOrderDetails;
        }

        /// <summary>
        /// Handles the response with Polly Retry Policies
        /// Policy 1 - If the token has expired, re generate the token again and retry it.
        /// Policy 2 - Retry Mechanism for other failures - maximum attempt of 3 times with the delay period of 2 seconds for each attempt
        /// </summary>
        /// <returns>Rest Response</returns>
        public async Task<RestSharp.RestResponse> RestResponseWithPolicy(IAPIAdapterBase adapterBase, VendorTokenRequestDTO vendorTokenRequest, VendorTokenResponseDTO bearerToken, VendorOrderCreationRequestDTO orderRequest, CancellationToken cancellationToken)
        {
            // Two nested Polly policies surround one send. The inner policy handles 401 failures:
            // it deletes the cached token, fetches a new one, rebuilds the request and retries at
            // once, up to 3 times. The outer policy retries other non-success failures up to 3
            // times, 2 seconds apart. In the worst case a non-401 failure makes 4 calls with about
            // 6 seconds of waiting. A 400 is returned, not thrown, so the vendor's validation body
            // reaches the caller.
            var headerParams = new Dictionary<string, string>
            {
                { "Authorization", "Bearer " + bearerToken.AccessToken}
            };

            // Captured by the lambdas below. The token policy replaces this variable, so later
            // attempts send the rebuilt request.
            var restRequest = _adapterBase.CreateRequest(vendorTokenRequest.OrderAPI, RestSharp.Method.Post, headerParams, null, JsonConvert.SerializeObject(orderRequest));

            int maxRetryCount = 3;
            // A fixed 2-second wait before each outer retry.
            TimeSpan retryDelayMilliseconds = TimeSpan.FromSeconds(2);

            // Handles only exceptions whose IsUnAuthorised is false. A 401 that is still failing
            // when the inner policy gives up passes straight through to the caller.
            var retryPolicy = Policy.Handle<HttpRequestFailureException>(x => !x.IsSuccessful && !x.IsUnAuthorised)
                .WaitAndRetryAsync(
                maxRetryCount,
                (x) => retryDelayMilliseconds, async (iRestResponse, timeSpan, retryCount, context) =>
                {
                    _logAccess.LogError(SubSystemID.BACKGROUND_JOBS, LoggingContext.FromSessionContext(SessionContext), $"Retrying {retryCount}time for failure placing request");
                });

            // No delay between token retries. Each retry first gets a new token, which is why the
            // cached token is deleted before the 401 is thrown.
            var tokenRetryPolicy = Policy.Handle<HttpRequestFailureException>(x => !x.IsSuccessful && x.IsUnAuthorised).RetryAsync(maxRetryCount,
            async (exception, retryCount, context) =>
            {
                _logAccess.LogError(SubSystemID.BACKGROUND_JOBS, LoggingContext.FromSessionContext(SessionContext), $"Retrying {retryCount}time to generate token for 401 error");

                // The cache entry was just deleted, so this goes to the token endpoint. If the
                // endpoint reports a failure, the DTO has no access token and the next attempt is
                // sent with an empty bearer value.
                bearerToken = await GetTokenfromCDW(vendorTokenRequest, cancellationToken).ConfigureAwait(false);
                // Updates the captured header dictionary so the rebuilt request carries the new
                // token.
                headerParams["Authorization"] = "Bearer " + bearerToken.AccessToken;
                restRequest = _adapterBase.CreateRequest(vendorTokenRequest.OrderAPI, RestSharp.Method.Post, headerParams, null, JsonConvert.SerializeObject(orderRequest));
            });

            // retryPolicy is the outer policy and tokenRetryPolicy the inner one. A 401 is
            // therefore handled by the token refresh first, and other failures go out to the
            // delayed retries.
            var policyWrap = retryPolicy.WrapAsync(tokenRetryPolicy);

            var restResponse = await policyWrap.ExecuteAsync(async () =>
            {
                // Sent through the adapter passed as an argument, not the instance field used to
                // build the request.
                var serviceRestResponse = await adapterBase.GetAPIResponseAsync(restRequest, cancellationToken).ConfigureAwait(false);
                if (serviceRestResponse.StatusCode == HttpStatusCode.Unauthorized && !serviceRestResponse.IsSuccessful)
                {
                    // Deletes the tenant-and-vendor token entry, so the token method's cache
                    // lookup misses and a new token is requested.
                    HeatCacheController.Cache.Delete(_jwtCacheKey + "-" + SessionContext.ApplicationID() + "-" + vendorTokenRequest.VendorName);
                    // The true flag marks the failure as unauthorized, so only the token policy
                    // acts on it.
                    throw new HttpRequestFailureException(serviceRestResponse.Content, true);
                }

                // Any other failed status except 400 is turned into a retryable exception with the
                // response body as its message.
                if (!serviceRestResponse.IsSuccessful && serviceRestResponse.StatusCode != HttpStatusCode.BadRequest)
                    throw new HttpRequestFailureException(serviceRestResponse.Content, false);

                return serviceRestResponse;
            }).ConfigureAwait(false);
            return restResponse;
        }

        /// <summary>
        /// To Insert params into VendorIntegrationConfig Table.
        /// </summary>
        /// <returns>
        /// Sets boolean value of insert is successful
        /// </returns>
        public async Task<(bool, string)> InsertVendorIntegrationConfig(VendorIntegrationConfigDto vendorIntegrationConfigDto)
        {
            // Inserts a configuration row only when the EnableVendorIntegration feature exists and
            // its state is ACTIVE. A missing feature returns false with an empty message. An
            // inactive one returns false with the not-allowed message. A validation failure throws
            // DtoValidationFailureException, which the catch logs and rethrows. Client id and
            // secret are stored encrypted with the tenant id, and a new row id comes from
            // ODB.NewGuid.
            var isInserted = false;
            var message = string.Empty;

            try
            {
                // Checks only that the feature key exists. Its state is checked separately by
                // GetFeatureFlag, which queries the features again.
                var featureStatus = DataLayer.Features.FeatureFactory.Instance.NewService(SessionContext).AllFeatures()
                    .Where(flag => flag.Key == "EnableVendorIntegration").Any();
                if (featureStatus)
                {
                    // The int from GetFeatureFlag is compared against the ACTIVE enum value.
                    if (GetFeatureFlag() == (int)FeatureState.ACTIVE)
                    {
                        var tenant = SessionContext.ApplicationID();
                        IConfigServiceAPI config = ServiceFactory.GetService<IConfigServiceAPI>();

                        var (isValid, validationFailuresData) = ValidateVendorConfigParams(vendorIntegrationConfigDto);
                        _logProperties.TryAdd("isValidInput", isValid.ToString());

                        if (!isValid)
                        {
                            // Joins the messages with commas, so two failures give "Client Id
                            // value is empty.,Token Url value is empty.". The list is non-empty
                            // whenever validation failed, so Aggregate has at least one element.
                            var valiadtionMessage = validationFailuresData.ValidationFailures.Aggregate((i, j) => i + "," + j);
                            _logProperties.TryAdd("validationError", valiadtionMessage);
                            if (!_isTestCaseOverrideReqd)
                            {
                                _apiTelemetry.PushServerEvent(SessionContext, nameof(VendorIntegrationHandler), nameof(PlaceOrderwithVendor), _logProperties, valiadtionMessage);
                            }
                            throw new DtoValidationFailureException(valiadtionMessage);
                        }

                        var tableToInsert = "VendorIntegrationConfig";
                        // Encrypted with the tenant id. GetVendorTokenRequestParams and
                        // GetAllVendorIntegrationConfig decrypt with the same tenant.
                        var encryptedClientId = config.Encrypt(vendorIntegrationConfigDto.ClientId, tenant);
                        var encryptedClientSecret = config.Encrypt(vendorIntegrationConfigDto.ClientSecret, tenant);

                        using (var conn = new Connection(SessionContext))
                        {
                            // One timestamp string fills both created and modified times, so the
                            // two are equal on insert.
                            var addedDate = GetDateinRequiredFormat();
                            var insert = new DataLayer.Insert(tableToInsert)
                            {
                                Connection = conn
                            };
                            // Generated for the tenant. UpdateVendorIntegrationConfig and
                            // GetAllVendorIntegrationConfigOnRecId find the row by this id.
                            insert.SetValue("RecId", ODB.NewGuid(SessionContext.ApplicationID()));
                            insert.SetValue("CreatedBy", "InternalServices");
                            insert.SetValue("LastModBy", "InternalServices");
                            insert.SetValue("CreatedDateTime", addedDate);
                            insert.SetValue("LastModDateTime", addedDate);
                            insert.SetValue("ReadOnly", vendorIntegrationConfigDto.ReadOnly);
                            insert.SetValue("customerId", vendorIntegrationConfigDto.CustomerId);
                            insert.SetValue("customerName", vendorIntegrationConfigDto.CustomerName);
                            insert.SetValue("clientId", encryptedClientId);
                            insert.SetValue("clientSecret", encryptedClientSecret);
                            insert.SetValue("tokenUrl", vendorIntegrationConfigDto.TokenUrl);
                            insert.SetValue("orderApiUrl", vendorIntegrationConfigDto.OrderApiUrl);
                            insert.SetValue("vendorName", vendorIntegrationConfigDto.VendorName);
                            insert.SetValue("address1", vendorIntegrationConfigDto.Address1);
                            insert.SetValue("address2", vendorIntegrationConfigDto.Address2);
                            insert.SetValue("street", vendorIntegrationConfigDto.Street);
                            insert.SetValue("city", vendorIntegrationConfigDto.City);
                            insert.SetValue("state_Category", vendorIntegrationConfigDto.State_Category);
                            insert.SetValue("state_RecID", vendorIntegrationConfigDto.State_RecID);
                            insert.SetValue("country_Category", vendorIntegrationConfigDto.Country_Category);
                            insert.SetValue("country_RecID", vendorIntegrationConfigDto.Country_RecID);
                            insert.SetValue("postalCode", vendorIntegrationConfigDto.PostalCode);
                            // The insert does not clear the tenant's cached configuration list, so
                            // a list already cached is returned as it was.
                            insert.Execute();
                        }

                        isInserted = true;
                        message = Configuration_Insert_Success_Message;
                    }
                    else
                    {
                        isInserted = false;
                        message = Vendor_Configuration_NotAllowed_Message;
                    }
                }
            }
            catch (Exception ex)
            {
                _logAccess.LogError(SubSystemID.BACKGROUND_JOBS, LoggingContext.FromSessionContext(SessionContext), ex, $"Error occur during sql operation while assigning transaction to project Exception is :  {ex.Message}");
                throw;
            }
            return (isInserted, message);
        }

        /// <summary>
        /// To Update params in VendorIntegrationConfig Table.
        /// </summary>
        /// <returns>
        /// Task with boolean value of whether update is successful
        /// </returns>
        public async Task<(bool, string)> UpdateVendorIntegrationConfig(VendorIntegrationConfigDto vendorIntegrationConfigDto)
        {
            // Updates the configuration row whose RecId matches the DTO. The feature gates and
            // validation work as in InsertVendorIntegrationConfig. If the DTO's ClientSecret
            // equals the masked value from the cached list for that row, the stored encrypted
            // secret is written back unchanged; otherwise the new value is encrypted. It then
            // refreshes the tenant's list cache and, for one vendor name, deletes the cached token
            // settings.
            var isUpdated = false;
            var message = string.Empty;

            try
            {
                var featureStatus = DataLayer.Features.FeatureFactory.Instance.NewService(SessionContext).AllFeatures()
                .Where(flag => flag.Key == "EnableVendorIntegration").Any();
                if (featureStatus)
                {
                    if (GetFeatureFlag() == (int)FeatureState.ACTIVE)
                    {
                        var tenant = SessionContext.ApplicationID();
                        IConfigServiceAPI config = ServiceFactory.GetService<IConfigServiceAPI>();

                        // Both values are encrypted before validation. If validation then fails,
                        // the encrypted values are discarded.
                        var encryptedClientId = config.Encrypt(vendorIntegrationConfigDto.ClientId, tenant);
                        var encryptedClientSecret = config.Encrypt(vendorIntegrationConfigDto.ClientSecret, tenant);

                        var (isValid, validationFailuresData) = ValidateVendorConfigParams(vendorIntegrationConfigDto);
                        _logProperties.TryAdd("isValidInput", isValid.ToString());

                        if (!isValid)
                        {
                            var valiadtionMessage = validationFailuresData.ValidationFailures.Aggregate((i, j) => i + "," + j);
                            _logProperties.TryAdd("validationError", valiadtionMessage);
                            if (!_isTestCaseOverrideReqd)
                            {
                                _apiTelemetry.PushServerEvent(SessionContext, nameof(VendorIntegrationHandler), nameof(PlaceOrderwithVendor), _logProperties, valiadtionMessage);
                            }
                            throw new DtoValidationFailureException(valiadtionMessage);
                        }

                        // The cached list holds random masked secrets, so a secret equal to the
                        // one listed for this row shows that the caller sent the mask back
                        // unchanged.
                        var listedConfigs = await GetAllVendorIntegrationConfig();
                        if (listedConfigs.Any(c => c.RecId == vendorIntegrationConfigDto.RecId && c.ClientSecret == vendorIntegrationConfigDto.ClientSecret))
                        {
                            // That lookup returns raw column values without decrypting, so the
                            // stored encrypted secret is written back as it is.
                            encryptedClientSecret = (await GetAllVendorIntegrationConfigOnRecId(vendorIntegrationConfigDto.RecId)).ClientSecret;
                        }

                        using (Connection connection = new Connection(SessionContext))
                        {
                            using (DbCommand command = connection.CreateCommand())
                            {
                                // Opened before the statement is built. The using blocks close the
                                // connection on error.
                                connection.Open();
                                // A parameterized text statement. No DbType is set, so the
                                // provider infers each parameter's type from its value.
                                command.CommandType = CommandType.Text;
                                string UpdateQuery = $"update VendorIntegrationConfig set ReadOnly =@ReadOnly ,customerId=@customerId,customerName =@customerName," +
                                    $"clientId=@clientId,clientSecret = @clientSecret,tokenUrl = @tokenUrl,orderApiUrl =@orderApiUrl,vendorName =@vendorName," +
                                    $"address1 =@address1,address2 =@address2,street =@street,city =@city,state_Category =@state_Category,state_RecID =@state_RecID" +
                                    $",country_Category =@country_Category,country_RecID =@country_RecID,postalCode =@postalCode,LastModDateTime=@LastModDateTime where RecId =@RecId";
                                command.CommandText = UpdateQuery;
                                DbParameter param = command.CreateParameter();
                                param.ParameterName = "@ReadOnly";
                                param.Value = vendorIntegrationConfigDto.ReadOnly;
                                command.Parameters.Add(param);

                                param = command.CreateParameter();
                                param.ParameterName = "@customerId";
                                param.Value = vendorIntegrationConfigDto.CustomerId;
                                command.Parameters.Add(param);

                                param = command.CreateParameter();
                                param.ParameterName = "@customerName";
                                param.Value = vendorIntegrationConfigDto.CustomerName;
                                command.Parameters.Add(param);

                                param = command.CreateParameter();
                                param.ParameterName = "@clientId";
                                param.Value = encryptedClientId;
                                command.Parameters.Add(param);

                                param = command.CreateParameter();
                                param.ParameterName = "@clientSecret";
                                param.Value = encryptedClientSecret;
                                command.Parameters.Add(param);

                                param = command.CreateParameter();
                                param.ParameterName = "@tokenUrl";
                                param.Value = vendorIntegrationConfigDto.TokenUrl;
                                command.Parameters.Add(param);

                                param = command.CreateParameter();
                                param.ParameterName = "@orderApiUrl";
                                param.Value = vendorIntegrationConfigDto.OrderApiUrl;
                                command.Parameters.Add(param);

                                param = command.CreateParameter();
                                param.ParameterName = "@vendorName";
                                param.Value = vendorIntegrationConfigDto.VendorName;
                                command.Parameters.Add(param);

                                param = command.CreateParameter();
                                param.ParameterName = "@address1";
                                param.Value = vendorIntegrationConfigDto.Address1;
                                command.Parameters.Add(param);

                                param = command.CreateParameter();
                                param.ParameterName = "@address2";
                                param.Value = vendorIntegrationConfigDto.Address2;
                                command.Parameters.Add(param);

                                param = command.CreateParameter();
                                param.ParameterName = "@street";
                                param.Value = vendorIntegrationConfigDto.Street;
                                command.Parameters.Add(param);

                                param = command.CreateParameter();
                                param.ParameterName = "@city";
                                param.Value = vendorIntegrationConfigDto.City;
                                command.Parameters.Add(param);

                                param = command.CreateParameter();
                                param.ParameterName = "@state_Category";
                                param.Value = vendorIntegrationConfigDto.State_Category;
                                command.Parameters.Add(param);

                                param = command.CreateParameter();
                                param.ParameterName = "@state_RecID";
                                param.Value = vendorIntegrationConfigDto.State_RecID;
                                command.Parameters.Add(param);

                                param = command.CreateParameter();
                                param.ParameterName = "@country_Category";
                                param.Value = vendorIntegrationConfigDto.Country_Category;
                                command.Parameters.Add(param);

                                param = command.CreateParameter();
                                param.ParameterName = "@country_RecID";
                                param.Value = vendorIntegrationConfigDto.Country_RecID;
                                command.Parameters.Add(param);

                                param = command.CreateParameter();
                                param.ParameterName = "@postalCode";
                                param.Value = vendorIntegrationConfigDto.PostalCode;
                                command.Parameters.Add(param);

                                param = command.CreateParameter();
                                param.ParameterName = "@RecId";
                                // The row is matched only by RecId. The other fields in the DTO
                                // are new values, not match conditions.
                                param.Value = vendorIntegrationConfigDto.RecId;
                                command.Parameters.Add(param);



                                param = command.CreateParameter();
                                param.ParameterName = "@LastModDateTime";
                                // Uses DateTime.UtcNow directly, not the one-minute-earlier text
                                // format used for inserts.
                                param.Value = DateTime.UtcNow;
                                command.Parameters.Add(param);
                                // The affected row count is ignored, so an unknown RecId still
                                // reports success.
                                command.ExecuteNonQuery();
                                connection.Close();
                            };
                        }
                        // Clears the tenant's configuration list so the next call reads the new
                        // row.
                        HeatCacheController.Cache.Delete(SessionContext.ApplicationID() + "-" + "vendorconfig");
                        // Reloads the list at once. Every secret gets a new mask, so a later
                        // update must send the new mask to keep the stored secret.
                        await GetAllVendorIntegrationConfig();
                        // Only one vendor name clears its cached token settings. For other names
                        // the cached settings stay until their 24-hour expiry.
                        switch (vendorIntegrationConfigDto.VendorName)
                        {
                            case "CDW":
                                // Only the token settings key for "CDW" is removed, and only when VendorName
                                // is exactly "CDW"; the switch is case-sensitive.
                                HeatCacheController.Cache.Delete(_vendorConfigCacheKey + "-" + SessionContext.ApplicationID() + "-" + "CDW");
                                break;
                            default:
                                break;
                        }
                        // Reached only when the update statement ran without throwing.
                        isUpdated = true;
                        message = Configuration_Update_Success_Message;


                    }
                    else
                    {
                        isUpdated = false;
                        message = Vendor_Configuration_NotAllowed_Message;
                    }
                }

            }
            catch (Exception ex)
            {
                _logAccess.LogError(SubSystemID.BACKGROUND_JOBS, LoggingContext.FromSessionContext(SessionContext), ex, $"Error occur during sql operation while assigning transaction to project Exception is :  {ex.Message}");
                throw;
            }
            return (isUpdated, message);
        }

        /// <summary>
        /// To get all Vendor integration configuration list from VendorIntegrationConfig Table
        /// </summary>
        /// <returns>
        /// Task with List of Vendor Integration configuration
        /// </returns>
        public async Task<List<VendorIntegrationConfigDto>> GetAllVendorIntegrationConfig()
        {
            // Returns the tenant's configuration list from the cache key "<tenant>-vendorconfig".
            // On a miss or an empty entry it loads every row, decrypts the client id, replaces
            // each client secret with a random 8-character mask and caches the list for 7 days. An
            // empty table therefore caches an empty list, which the next call treats as a miss and
            // queries again. Callers get the cached instance itself.
            try
            {
                var tenant = SessionContext.ApplicationID();
                IConfigServiceAPI config = ServiceFactory.GetService<IConfigServiceAPI>();
                List<VendorIntegrationConfigDto> vendorIntegrationConfigDtos = new List<VendorIntegrationConfigDto>();
                // The out argument replaces the list created just above. On a miss it is null,
                // which the check below handles.
                HeatCacheController.Cache.TryGetValue(SessionContext.ApplicationID() + "-" + "vendorconfig", out vendorIntegrationConfigDtos);
                if (vendorIntegrationConfigDtos?.Count == 0 || vendorIntegrationConfigDtos == null)
                {
                    vendorIntegrationConfigDtos = new List<VendorIntegrationConfigDto>();
                    using (var conn = new Connection(SessionContext))
                    {
                        var query = new Query();
                        query.Connection = conn;

                        query.AddTable(new Table("VendorIntegrationConfig", "t1"));
                        query.AddFields("t1.RecId", "t1.CreatedBy", "t1.LastModBy", "t1.CreatedDateTime", "t1.LastModDateTime", "t1.ReadOnly",
                            "t1.customerId", "t1.customerName", "t1.ClientId", "t1.ClientSecret", "t1.tokenUrl", "t1.orderApiUrl",
                            "t1.vendorName", "t1.address1", "t1.address2", "t1.street", "t1.city", "t1.state_Category", "t1.state_RecID", "t1.country_Category", "t1.country_RecID",
                            "t1.postalCode");

                        foreach (var rec in query)
                        {
                            var vendorIntegrationConfig = new VendorIntegrationConfigDto();
                            vendorIntegrationConfig.RecId = rec.tf["t1.RecId"].FetchString();
                            vendorIntegrationConfig.CreatedBy = rec.tf["t1.CreatedBy"].FetchString();
                            vendorIntegrationConfig.LastModBy = rec.tf["t1.LastModBy"].FetchString();
                            // Date and boolean columns go through the data layer's typed fetches
                            // before Convert, which the cached DTO needs as real types.
                            vendorIntegrationConfig.CreatedDateTime = Convert.ToDateTime(rec.tf["t1.CreatedDateTime"].FetchDateTime());
                            vendorIntegrationConfig.LastModDateTime = Convert.ToDateTime(rec.tf["t1.LastModDateTime"].FetchDateTime());
                            vendorIntegrationConfig.ReadOnly = Convert.ToBoolean(rec.tf["t1.ReadOnly"].FetchBool());
                            vendorIntegrationConfig.CustomerId = rec.tf["t1.customerId"].FetchString();
                            vendorIntegrationConfig.CustomerName = rec.tf["t1.customerName"].FetchString();
                            // Decrypted with the tenant id, so the listed client id is readable.
                            vendorIntegrationConfig.ClientId = config.Decrypt(rec.tf["t1.clientId"].FetchString(), tenant);
                            // The real secret is never decrypted into the list. Each row gets its
                            // own random mask, and UpdateVendorIntegrationConfig compares against
                            // it.
                            vendorIntegrationConfig.ClientSecret = GetRandomString();
                            vendorIntegrationConfig.TokenUrl = rec.tf["t1.tokenUrl"].FetchString();
                            vendorIntegrationConfig.OrderApiUrl = rec.tf["t1.orderApiUrl"].FetchString();
                            vendorIntegrationConfig.VendorName = rec.tf["t1.vendorName"].FetchString();
                            vendorIntegrationConfig.Address1 = rec.tf["t1.address1"].FetchString();
                            vendorIntegrationConfig.Address2 = rec.tf["t1.address2"].FetchString();
                            vendorIntegrationConfig.Street = rec.tf["t1.street"].FetchString();
                            vendorIntegrationConfig.City = rec.tf["t1.city"].FetchString();
                            vendorIntegrationConfig.State_Category = rec.tf["t1.state_Category"].FetchString();
                            vendorIntegrationConfig.State_RecID = rec.tf["t1.state_RecID"].FetchString();
                            vendorIntegrationConfig.Country_Category = rec.tf["t1.country_Category"].FetchString();
                            vendorIntegrationConfig.Country_RecID = rec.tf["t1.country_RecID"].FetchString();
                            vendorIntegrationConfig.PostalCode = rec.tf["t1.postalCode"].FetchString();
                            vendorIntegrationConfigDtos.Add(vendorIntegrationConfig);
                        }
                    }
                    // Seven days, expressed as the difference of two readings of the local time.
                    TimeSpan timeout = DateTime.Now.AddDays(7) - DateTime.Now; ;
                    HeatCacheController.Cache.Insert(SessionContext.ApplicationID() + "-" + "vendorconfig", vendorIntegrationConfigDtos, timeout);
                }
                return vendorIntegrationConfigDtos;
            }
            catch (Exception ex)
            {
                _logAccess.LogError(SubSystemID.BACKGROUND_JOBS, LoggingContext.FromSessionContext(SessionContext), ex, $"Error occur during sql operation while assigning transaction to project Exception is :  {ex.Message}");
                throw;
            }

        }

        /// <summary>
        /// To get vendor integration config from VendorIntegrationConfig Table with "RecId"
        /// </summary>
        /// <returns>
        /// Task with Vendor Integration configuration
        /// </returns>
        public async Task<VendorIntegrationConfigDto> GetAllVendorIntegrationConfigOnRecId(string RecId)
        {
            // Reads one row by RecId with a parameterized query and returns the raw column values.
            // Nothing is cached, and client id and secret stay encrypted. If no row matches, a DTO
            // with default values is returned. If several rows match, the last one read wins. The
            // method is async in signature but runs synchronously.
            using (Connection connection = new Connection(SessionContext))
            {
                using (DbCommand command = connection.CreateCommand())
                {
                    var vendorIntegrationConfigDto = new VendorIntegrationConfigDto();
                    connection.Open();
                    command.CommandType = CommandType.Text;
                    // The RecId is bound as a parameter, not joined into the query text.
                    string selectQuery = $"select *from VendorIntegrationConfig where RecId=@RecId;";
                    command.CommandText = selectQuery;

                    DbParameter param = command.CreateParameter();
                    param.ParameterName = "@RecId";
                    param.Value = RecId;
                    command.Parameters.Add(param);

                    DbDataReader dbreader = command.ExecuteReader();
                    if (dbreader.HasRows)
                    {
                        while (dbreader.Read())
                        {
                            vendorIntegrationConfigDto.RecId = dbreader["RecId"].ToString();
                            vendorIntegrationConfigDto.CreatedBy = dbreader["CreatedBy"].ToString();
                            vendorIntegrationConfigDto.LastModBy = dbreader["LastModBy"].ToString();
                            // Read straight from the reader, so a NULL date or flag column throws
                            // from Convert.
                            vendorIntegrationConfigDto.CreatedDateTime = Convert.ToDateTime(dbreader["CreatedDateTime"]);
                            vendorIntegrationConfigDto.LastModDateTime = Convert.ToDateTime(dbreader["LastModDateTime"]);
                            vendorIntegrationConfigDto.ReadOnly = Convert.ToBoolean(dbreader["ReadOnly"]);
                            vendorIntegrationConfigDto.CustomerId = dbreader["customerId"].ToString();
                            vendorIntegrationConfigDto.CustomerName = dbreader["customerName"].ToString();
                            vendorIntegrationConfigDto.ClientId = dbreader["clientId"].ToString();
                            vendorIntegrationConfigDto.ClientSecret = dbreader["clientSecret"].ToString();
                            vendorIntegrationConfigDto.TokenUrl = dbreader["tokenUrl"].ToString();
                            vendorIntegrationConfigDto.OrderApiUrl = dbreader["orderApiUrl"].ToString();
                            vendorIntegrationConfigDto.VendorName = dbreader["vendorName"].ToString();
                            vendorIntegrationConfigDto.Address1 = dbreader["address1"].ToString();
                            vendorIntegrationConfigDto.Address2 = dbreader["address2"].ToString();
                            vendorIntegrationConfigDto.Street = dbreader["street"].ToString();
                            vendorIntegrationConfigDto.City = dbreader["city"].ToString();
                            vendorIntegrationConfigDto.State_Category = dbreader["state_Category"].ToString();
                            vendorIntegrationConfigDto.State_RecID = dbreader["state_RecID"].ToString();
                            vendorIntegrationConfigDto.Country_Category = dbreader["country_Category"].ToString();
                            vendorIntegrationConfigDto.Country_RecID = dbreader["country_RecID"].ToString();
                            vendorIntegrationConfigDto.PostalCode = dbreader["postalCode"].ToString();
                        }

                    }
                    // Closed before returning. The using blocks dispose the command and connection
                    // afterwards.
                    connection.Close();
                    return vendorIntegrationConfigDto;
                }
            }
        }

        /// <summary>
        /// To get default Feature flag state
        /// </summary>
        public int GetFeatureFlag()
        {
            // Returns the integer state of the first feature keyed EnableVendorIntegration. If the
            // key is missing, FirstOrDefault gives 0. Errors are logged with the reason and
            // rethrown.
            try
            {
                var featureFlag = DataLayer.Features.FeatureFactory.Instance.NewService(SessionContext).AllFeatures()
                .Where(flag => flag.Key == "EnableVendorIntegration").Select(m => (int)m.State).FirstOrDefault();

                return featureFlag;
            }
            catch (Exception ex)
            {
                var message = "Error occurred while fetching feature flag from Config Service - Failure reason " + ex.Message;
                _logAccess.LogError(SubSystemID.BACKGROUND_JOBS, LoggingContext.FromSessionContext(SessionContext), ex, message);
                throw;
            }
        }

        /// <summary>
        /// This method call API to place order with Vendor
        /// </summary>
        public async Task<MessageStatus> PlaceOrderwithVendor(string requisitionNumber)
        {
            // Places one vendor order for a requisition. It gates on the feature, loads and
            // enriches the line rows and validates them. It records a dashboard row, then resolves
            // token settings from cache or the config table and builds one payload from all lines.
            // Then, for each line, it gets a token, sends the order once and reuses the response,
            // updates the PO status, journal and dashboard, and sets the returned status. A
            // missing or inactive feature returns a success status carrying a message. Validation
            // failures return BadRequest. Other failures are logged and rethrown.
            try
            {
                MessageStatus status = new MessageStatus();
                var featureStatus = DataLayer.Features.FeatureFactory.Instance.NewService(SessionContext).AllFeatures()
                    .Where(flag => flag.Key == "EnableVendorIntegration").Any();

                // A missing feature key is not an error; the method returns IsSuccess true with an
                // explanatory message.
                if (featureStatus)
                {
                    _logProperties.TryAdd("FeatureFlagAvailable", "true");

                    if (GetFeatureFlag() == (int)FeatureState.ACTIVE)
                    {
                        _logProperties.TryAdd("FeatureFlagEnabled", "true");

                        // The caller must have put "LogId" in the log dictionary. Without it,
                        // logId is null and Replace throws; the catch below logs and rethrows that
                        // exception.
                        _logProperties.TryGetValue("LogId", out string logId);
                        // Hyphens are removed, so "ab-cd" becomes "abcd" before it is passed to
                        // the audit entries.
                        logId = logId.Replace("-", "");
                        var tenantId = SessionContext.ApplicationID();

                        // Its token is passed to the token and order calls. Nothing in this method
                        // cancels it.
                        CancellationTokenSource cancellationToken = new CancellationTokenSource();

                        // Rows come back with no address fields. Those are added in the next step.
                        var vendorOrders = GetPODetails(requisitionNumber);
                        // An empty result ends the request with a VendorRequestFailureException
                        // that names the requisition.
                        if (vendorOrders == null || vendorOrders.Count == 0)
                        {
                            throw new VendorRequestFailureException($"No details found for Requisition number " + requisitionNumber + ". Please check Requisition number and raise order request again.");
                        }

                        // Adds delivery addresses to each line. A lookup failure there is
                        // rethrown, and an empty result is reported below as
                        // missing configuration.
                        var vendorOrderDBModelList = GetVendorOrderDBModels(vendorOrders);
                        if (vendorOrderDBModelList.Count == 0)
                        {
                            throw new DtoValidationFailureException("Vendor Integration configuration is missing.");
                        }
                        _logProperties.TryAdd("ValidationInput", JsonConvert.SerializeObject(vendorOrderDBModelList));
                        // All enriched lines are validated together. One bad line marks the whole
                        // request invalid.
                        var (isValid, validationFailuresData) = ValidateOrderRequestParams(vendorOrderDBModelList);
                        _logProperties.TryAdd("isValidInput", isValid.ToString());
                        // Records the attempt with no vendor response before the validation result
                        // is used, so even invalid requests get a dashboard row.
                        UpsertVendorRequest(vendorOrderDBModelList.FirstOrDefault(), null);

                        // Validation failure is returned as a status rather than thrown, and no
                        // vendor call is made.
                        if (!isValid)
                        {
                            var message = validationFailuresData.ValidationFailures.Aggregate((i, j) => i + "," + j);
                            status.IsSuccess = false;
                            status.message = message;
                            status.StatusCode = "BadRequest";
                            _logProperties.TryAdd("validationError", message);

                            if (!_isTestCaseOverrideReqd)
                            {
                                _apiTelemetry.PushServerEvent(SessionContext, nameof(VendorIntegrationHandler), nameof(PlaceOrderwithVendor), _logProperties, message);
                            }

                            // The request-type audit entry carries the joined validation messages
                            // instead of a payload.
                            AddAuditLogs(vendorOrderDBModelList.FirstOrDefault(), status.message, logId, "PlaceOrder", "Request");
                            return status;
                        }

                        // Keyed by the first line's vendor, so all lines are sent with that
                        // vendor's settings.
                        HeatCacheController.Cache.TryGetValue(_vendorConfigCacheKey + "-" + tenantId + "-" + vendorOrderDBModelList.FirstOrDefault().Vendor, out VendorTokenRequestDTO tokenRequestDTO);
                        if (tokenRequestDTO == null)
                        {
                            _logProperties.TryAdd("tokenRequestDTOCachedData", "false");
                            // The settings query is not filtered by vendor. The last row in the
                            // table supplies the settings.
                            tokenRequestDTO = GetVendorTokenRequestParams();
                            if (tokenRequestDTO == null)
                            {
                                throw new VendorRequestFailureException("Token creation request parameters not found. Request failed to get details from DB for Requisition " + requisitionNumber + "");
                            }
                            // The first PO number is cached with the settings. For 24 hours, later
                            // requisitions for the same tenant and vendor reuse it in their error
                            // messages.
                            tokenRequestDTO.PONumber = vendorOrders.FirstOrDefault().PONumber;
                            // Cached with an absolute expiry 24 hours after now (UTC).
                            HeatCacheController.Cache.Insert(_vendorConfigCacheKey + "-" + tenantId + "-" + vendorOrderDBModelList.FirstOrDefault().Vendor, tokenRequestDTO, DateTime.UtcNow.AddHours(24));
                        }

                        // One payload built from all lines. GetVendorRequestData keeps only the
                        // last PO-number group.
                        VendorOrderCreationRequestDTO vendorRequest = GetVendorRequestData(vendorOrderDBModelList, tokenRequestDTO);
                        VendorOrderResponseDTO placedOrderResponse = null;
                        // For each line a token is fetched, usually from cache; the order is
                        // placed once and its response reused for later lines. status is overwritten on every pass, so the returned status
                        // reflects the last line processed.
                        foreach (var vendorOrderDTO in vendorOrderDBModelList)
                        {
                            _logProperties.TryAdd("UpsertVendorRequest", JsonConvert.SerializeObject(vendorOrderDTO));

                            // Requested for every line. After the first success it comes from the
                            // cache until its lifetime ends.
                            VendorTokenResponseDTO bearerToken = await GetTokenfromCDW(tokenRequestDTO, cancellationToken.Token).ConfigureAwait(false);
                            // A failed token records the line as failed with the token error and
                            // moves on to the next line without throwing.
                            if (bearerToken?.AccessToken == null)
                            {
                                status.IsSuccess = false;
                                status.StatusCode = "";
                                status.message = bearerToken?.Error;
                                VendorOrderResponseDTO orderResponseDTO = new VendorOrderResponseDTO()
                                {
                                    StatusCode = bearerToken?.StatusCode,
                                    ErrorMessage = bearerToken?.Error,
                                    StatusMessage = bearerToken?.Error
                                };
                                UpsertVendorRequest(vendorOrderDTO, orderResponseDTO);
                                _logProperties.TryAdd("Update VendorOrderRequests ErrorDescription", requisitionNumber + " - Order Failed");
                            }
                            else
                            {
                                // Runs before the order is sent, for each line that has a token.
                                UpdatePurchaseOrderAndServiceRequestLink(vendorOrderDTO.PONumber, vendorOrderDTO.SRNo);
                                _logProperties.TryAdd("UpdatePurchaseOrderAndServiceRequestLink", JsonConvert.SerializeObject(vendorOrderDTO));

                                DateTime startDate = DateTime.UtcNow;
                                // The first line with a token sends the order. Later lines reuse
                                // that response, so the vendor is called at most once per
                                // requisition.
                                var orderResponse = placedOrderResponse ?? await PlaceOrderRequest(vendorOrderDTO, vendorRequest, bearerToken, tokenRequestDTO, cancellationToken.Token, logId);
                                placedOrderResponse = orderResponse;
                                TimeSpan duration = DateTime.UtcNow - startDate;

                                // Pushed for every line. For reused responses the measured
                                // duration is close to zero.
                                _apiTelemetry.PushTrackRequest("CDW-PlaceOrderRequest", tenantId, "AppServerCore", startDate, duration, orderResponse?.StatusCode, true);
                                // The vendor reports success as "RECEIVED", matched here
                                // regardless of letter case.
                                if (orderResponse.StatusCode.ToString().Equals("RECEIVED", StringComparison.CurrentCultureIgnoreCase))
                                {
                                    _logProperties.TryAdd("vendorResponse", JsonConvert.SerializeObject(orderResponse));
                                    // The status is set for the whole requisition, so it is
                                    // repeated for each successful line.
                                    UpdatePurchaseOrderStatus(requisitionNumber, "On Order");
                                    _logProperties.TryAdd("UpdatePurchaseOrderStatus", requisitionNumber + " - On Order");

                                    UpsertVendorRequest(vendorOrderDTO, orderResponse);
                                    // Can throw. That ends the loop, and the outer catch logs and
                                    // rethrows.
                                    AddNotesinAssetRequest(vendorOrderDTO, orderResponse);
                                    status.IsSuccess = true;
                                    status.StatusCode = "OK";
                                    status.message = "Order placed successfully";
                                }
                                else
                                {
                                    status.IsSuccess = false;
                                    status.StatusCode = "BadRequest";
                                    // StatusMessage must be enumerable. A plain string also works:
                                    // "Bad" splits into "B", "a", "d", which are joined back to
                                    // "Bad".
                                    status.message = GetArrayObject(orderResponse.StatusMessage);
                                    UpsertVendorRequest(vendorOrderDTO, orderResponse);
                                    _logProperties.TryAdd("Update VendorOrderRequests ErrorDescription", requisitionNumber + " - Order Failed");
                                }
                            }
                        }
                        // Reflects the last line processed, whichever branch it took.
                        return status;
                    }
                    else
                    {
                        // The feature exists but is not ACTIVE. This is still reported as success,
                        // with an explanatory message.
                        status.IsSuccess = true;
                        status.StatusCode = "OK";
                        status.message = "Vendor Integration feature not enabled, Please contact administrator.";
                    }
                    return status;
                }
                else
                {
                    status.IsSuccess = true;
                    status.StatusCode = "OK";
                    status.message = "Vendor Integration feature not available, Please contact administrator.";
                }
                return status;
            }
            catch (Exception ex)
            {
                // Names the requisition and the original exception message. The original exception
                // is rethrown unchanged.
                var message = "Request failed while placing the order for Requisition number " + requisitionNumber + " - Failure reason " + ex.Message;
                _logAccess.LogError(SubSystemID.BACKGROUND_JOBS, LoggingContext.FromSessionContext(SessionContext), ex, (string)message);
                throw;
            }
        }

        /// <summary>
        /// This method is to validate config details and form DB model wth required details that is obtained while validating.
        /// </summary>
        public List<VendorOrderDBModel> GetVendorOrderDBModels(List<VendorOrderDBModel> mainVendorOrderList)
        {
            // The try wraps the whole loop: the first failure, such as a missing dictionary key,
            // stops processing. It is logged and rethrown.
            var vendorOrderDBModelList = new List<VendorOrderDBModel>();
            // Builds one enriched copy per input line, in the same order, and fills the delivery
            // address. Lines flagged for office delivery take the address from the vendor
            // configuration table. The rest use the service request's contact address, with the
            // country passed through GetCountryCodes. A missing contact key throws
            // KeyNotFoundException.
            try
            {
                foreach (var mainVendorOrder in mainVendorOrderList)
                {
                    // Looked up once per line, even when several lines share the same service
                    // request number.
                    Dictionary<string, string> contactDetailsList = GetContactDetails(mainVendorOrder.SRNo);

                    VendorOrderDBModel vendorOrderDBModel = new VendorOrderDBModel();
                    vendorOrderDBModel.DateSubmitted = mainVendorOrder.DateSubmitted;
                    vendorOrderDBModel.PONumber = mainVendorOrder.PONumber;
                    vendorOrderDBModel.RequisitionNumber = mainVendorOrder.RequisitionNumber;
                    vendorOrderDBModel.POStatus = mainVendorOrder.POStatus;
                    vendorOrderDBModel.Currency = mainVendorOrder.Currency;
                    vendorOrderDBModel.POAmount = mainVendorOrder.POAmount;
                    vendorOrderDBModel.Vendor = mainVendorOrder.Vendor;
                    vendorOrderDBModel.SRNo = mainVendorOrder.SRNo;
                    vendorOrderDBModel.FirstName = mainVendorOrder.FirstName;
                    vendorOrderDBModel.LastName = mainVendorOrder.LastName;


                    // Convert.ToBoolean accepts "True" or "False" in any letter case. Other text
                    // throws FormatException, and a missing key throws KeyNotFoundException.
                    if (Convert.ToBoolean(contactDetailsList["IsDelivertoOffice"]))
                    {

                        // Queries the configuration table again for every office-delivered line.
                        VendorOrderDBModel officeContact = GetContactDetailsFromVendorConfiguration();
                        vendorOrderDBModel.State = officeContact.State;
                        vendorOrderDBModel.AddressLine1 = officeContact.AddressLine1;
                        // Street takes the configuration's address2 value. The table's street
                        // column, which the lookup also reads, is not used here.
                        vendorOrderDBModel.Street = officeContact.AddressLine2;
                        vendorOrderDBModel.City = officeContact.City;
                        vendorOrderDBModel.PostalCode = officeContact.PostalCode;
                        vendorOrderDBModel.Country = officeContact.Country;
                    }
                    else
                    {

                        vendorOrderDBModel.State = contactDetailsList["State"];
                        vendorOrderDBModel.AddressLine1 = contactDetailsList["AddressLine1"];
                        // AddressLine2 is the only optional contact key. A missing one gives an
                        // empty street, while every other key read here must exist.
                        vendorOrderDBModel.Street = contactDetailsList.ContainsKey("AddressLine2") ? contactDetailsList["AddressLine2"] : String.Empty;
                        vendorOrderDBModel.City = contactDetailsList["AddressCity"];
                        vendorOrderDBModel.PostalCode = contactDetailsList["AddressPostalCode"];
                        // The raw country value is mapped before being stored, so the validator
                        // and the payload see the mapped value.
                        vendorOrderDBModel.Country = GetCountryCodes(contactDetailsList["AddressCountry"]);

                    }

                    vendorOrderDBModel.CostPerUnit = mainVendorOrder.CostPerUnit;
                    vendorOrderDBModel.AssetSubType = mainVendorOrder.AssetSubType;
                    vendorOrderDBModel.ItemName = mainVendorOrder.ItemName;
                    vendorOrderDBModel.ItemModel = mainVendorOrder.ItemModel;
                    vendorOrderDBModel.PartNumber = mainVendorOrder.PartNumber;
                    vendorOrderDBModel.Quantity = mainVendorOrder.Quantity;


                    // Line-item fields are copied unchanged, so the validator checks the values as
                    // the stored procedure returned them.
                    vendorOrderDBModelList.Add(vendorOrderDBModel);

                }
            }

            catch (Exception ex)
            {
                // Logged with the exception message, then rethrown. No partial list is returned.
                _logAccess.LogError(SubSystemID.BACKGROUND_JOBS, LoggingContext.FromSessionContext(SessionContext), ex, $"Error occur during sql operation while assigning transaction to project Exception is :  {ex.Message}");
                throw;
            }
            return vendorOrderDBModelList;

        }

        /// <summary>
        /// To get the office address values from configuration Table VendorIntegrationConfig
        /// </summary>
        /// <returns>
        /// order model with the configured address values
        /// </returns>
        public VendorOrderDBModel GetContactDetailsFromVendorConfiguration()
        {
            // Reads the address columns from every configuration row with no filter, so the last
            // row wins. An empty table returns a model with null address fields, which the order
            // validator then rejects. State and country come from the _Category columns, not the
            // _RecID ones.
            VendorOrderDBModel vendorOrderDBModel = new VendorOrderDBModel();
            var query = new Query();

            query.AddTable(new Table("VendorIntegrationConfig", "v"));
            query.AddFields("v.state_Category", "v.country_Category", "v.postalCode", "v.address1", "v.address2", "v.street", "v.city");
            using (Connection conn = new Connection(SessionContext))
            {
                query.Connection = conn;

                foreach (var rec in query)
                {
                    vendorOrderDBModel.State = rec.tf["v.state_Category"].FetchString();
                    vendorOrderDBModel.PostalCode = rec.tf["v.postalCode"].FetchString();
                    vendorOrderDBModel.Country = rec.tf["v.country_Category"].FetchString();
                    vendorOrderDBModel.City = rec.tf["v.city"].FetchString();
                    vendorOrderDBModel.Street = rec.tf["v.street"].FetchString();
                    vendorOrderDBModel.AddressLine2 = rec.tf["v.address2"].FetchString();
                    vendorOrderDBModel.AddressLine1 = rec.tf["v.address1"].FetchString();
                }

            }
            return vendorOrderDBModel;
        }

        /// <summary>
        /// To get current UTC date time less one minute formatted as year-month-day hour:minute:second
        /// </summary>
        public string GetDateinRequiredFormat()
        {
            // Takes the current UTC time minus one minute and writes it without zero padding.
            // Single-digit month, day, hour, minute or second values appear as one digit.
            var datetime = "";
            var dt = DateTime.UtcNow.AddMinutes(-1);
            datetime = string.Format("{0}-{1}-{2} {3}:{4}:{5}", dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute, dt.Second);
            return datetime;
        }

        /// <summary>
        /// To check if feature flag is enabled
        /// </summary>
        public bool IsFeatureFlagEnabled()
        {
            // True only when the EnableVendorIntegration feature exists and its state is ACTIVE.
            // This is the same two-step check the insert, update and order methods make inline.
            bool isEnabled = false;
            var featureStatus = DataLayer.Features.FeatureFactory.Instance.NewService(SessionContext).AllFeatures()
                    .Where(flag => flag.Key == "EnableVendorIntegration").Any();
            if (featureStatus)
            {
                if (GetFeatureFlag() == (int)FeatureState.ACTIVE)
                {
                    isEnabled = true;
                }
            }

            return isEnabled;
        }
        /// <summary>
        /// Joins the fragments with no separator and tries to read the result as a JSON object. If
        /// the object has both "message" and "dataPath", it returns "message - dataPath". So
        /// {"message":"x","dataPath":"y"} becomes "x - y". Parse failures are swallowed, and the
        /// joined text is returned as it is.
        /// </summary>
        private string GetErrorResponsestring(string[] arr)
        {
            string errorMessageInString = string.Join("", arr);
            try
            {
                JObject json = JObject.Parse(errorMessageInString);
                bool exists = json.ContainsKey("message") && json.ContainsKey("dataPath");
                if (exists)
                {
                    return json["message"] + " - " + json["dataPath"];
                }
            }
            catch
            {
            }
            return errorMessageInString;
        }

        /// <summary>
        /// Turns each element into text with ToString. An object that is not enumerable throws
        /// InvalidCastException here.
        /// </summary>
        private string GetArrayObject(object obj)
        {
            string[] arr = ((System.Collections.IEnumerable)obj).Cast<object>()
                                    .Select(x => x.ToString())
                                    .ToArray();
            return GetErrorResponsestring(arr);
        }

        /// <summary>
        /// Returns 8 characters picked at random from the pool. A new Random is created on every
        /// call.
        /// </summary>
        private string GetRandomString()
        {
            int length = 8;
            var random = new Random();
            return new string(Enumerable.Repeat(Random_ClientSecret_ToReturn, length)
              .Select(x => x[random.Next(x.Length)]).ToArray());
        }
    }
}
