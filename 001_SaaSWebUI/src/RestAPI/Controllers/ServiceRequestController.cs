using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Runtime.Caching;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using System.Xml;
using Autofac;
using DataLayer;
using DataLayer.Html;
using DataLayer.Security;
using HEAT.Search.Models;
using HEAT.SelfService.Controllers;
using HEAT.ServiceCatalog.Controllers;
using HEAT.ServiceCatalog.Models;
using HEAT.ServiceCatalog.Models.ServiceReq;
using HEAT.ServiceCatalog.Models.Subscription;
using HEAT.ValidationList.Controllers;
using HEAT.ValidationList.Models;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SaaS.Shared.Extensions;
using SaaS.WebUI.Extensions;
using SaaS.WebUI.Handlers;
using SaaS.WebUI.Management;
using SaaS.WebUI.ObjectWorkspace;
using SaaS.WebUI.RestAPI.Container;
using SaaS.WebUI.RestAPI.Controllers.Attachment;
using SaaS.WebUI.RestAPI.Handlers;
using SaaS.WebUI.RestAPI.Interfaces;
using SaaS.WebUI.RestAPI.Model;
using SaaS.WebUI.RestAPI.RateLimit;
using SaaS.WebUI.ServiceCatalog;
using ServiceManager.Logging;
using ServiceManager.ServiceCatalog.Helpers;
using JalleVan.WebUI.RestAPI.RateLimit;
using Authorization = global::DataLayer.Security.Authorization;
using SearchFilterCriteria = HEAT.Search.Models.SearchFilterCriteria;

namespace SaaS.WebUI.RestAPI.Controllers
{
    [ValidationFilter]
    public partial class ServiceRequestController : ApiController
    {
        /// <summary>
        /// Returns the default data of an empty service request form. It asks FormData for the
        /// given form and layout against the "ServiceReq#" business object in form view, with
        /// dependent info, data model and parent values all left null.
        /// </summary>
        [HttpGet, Route("api/rest/ServiceRequest/NewRecord")]
        public IHttpActionResult GetNewRecord(string formName = "ServiceReqHeader.New", string layoutName = "ServiceReqLayout.New")
        {
            var context = (ISessionContext)Request.Properties[ContextConst.SessionContext];
            try
            {
                string bo = "ServiceReq#";
                string customerLocation = "(newcli2)";
                String mode = "formView";
                Dictionary<string, string> parentValues = null;
                DependentInfo dependentInfo = null;
                DataModel dataModel = null;
                var response = FormData.GetFormDefaultData(formName, bo, customerLocation, dependentInfo, dataModel, layoutName, mode, parentValues, context);

                return Ok(response);

            }
            catch (Exception e)
            {
                // Any failure, including one inside FormData, becomes the generic ISM_5000
                // response; the exception text is not returned.
                return new CustomExceptionHandler("ISM_5000").response;
            }
        }

        /// <summary>
        /// Sends one stored attachment, looked up by RecId, back as a downloadable file. The body
        /// is read with the attachments configuration of the caller's application, through a
        /// connection that is disposed when the response has been built.
        /// </summary>
        [HttpGet, Route("api/rest/Category/Icons/{iconRecId}")]
        public IHttpActionResult GetCategoryIcons(string iconRecId)
        {
            var context = (ISessionContext)Request.Properties[ContextConst.SessionContext];

            try
            {
                var iconList = new List<object>();
                var attachmentConfig = ConfigServiceAPIExtensions.GetDLAttachmentsConfiguration(context.ApplicationID());
                using (var connection = new Connection(context))
                {
                    // Fetch filename
                    var iconFileName = AttachmentsController.GetAttachmentNameById(connection, iconRecId, context); //UploadedFileName is the file's name.
                    // Fetch Attachment       
                    var icon = AttachmentsController.GetAttachmentById(connection, iconRecId);
                    // The record is fetched before this check, but only a null file name stops the
                    // call with ISM_4000; the body is read only once a name has been found.
                    if (iconFileName == null)
                    {
                        return new CustomExceptionHandler("ISM_4000", new[] { "Attachment with " + iconRecId + " not found" }).response;
                    }
                    // The body bytes are copied out while the connection is still open, so the
                    // response does not depend on the connection after the using block ends.
                    var iconContents = new MemoryStream(AttachmentsController.ReadAttachmentBody(icon, attachmentConfig, connection));
                    var result = new HttpResponseMessage(HttpStatusCode.OK);
                    result.Content = new ByteArrayContent(iconContents.ToArray());
                    result.Content.Headers.ContentDisposition = new System.Net.Http.Headers.ContentDispositionHeaderValue("attachment") { FileName = iconFileName, };
                    // The content type is always image/png whatever the stored file is, and the
                    // disposition marks the response as an attachment named after the uploaded
                    // file.
                    result.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("image/png");
                    return ResponseMessage(result);
                }
            }
            catch (Exception e)
            {
                return new CustomExceptionHandler("ISM_5000").response;
            }


        }

        /// <summary>
        /// Does the same lookup as GetCategoryIcons for a comma-separated list of RecIds and
        /// returns all the bodies packed into one Images.zip. For example, recIdList "a,,b,a"
        /// becomes ["a","b"]. If either id has no file name, the whole call fails with ISM_4000
        /// naming that id, and nothing is zipped.
        /// </summary>
        [HttpGet, Route("api/rest/Category/Icons/batch")]
        public IHttpActionResult GetCategoryIconsBatch(string recIdList = null)
        {
            var context = (ISessionContext)Request.Properties[ContextConst.SessionContext];

            try
            {
                string[] errorList = new string[0];
                // errorList grows by one slot for each missing required parameter, and any entry
                // turns into a single ISM_4000 response that carries all the messages. The same
                // pattern is used by the other actions that check query or body fields.
                if (recIdList == null) { Array.Resize(ref errorList, errorList.Length + 1); errorList[errorList.Length - 1] = "Required Query Parameter 'recIdList' is missing."; }


                if (errorList.Length != 0)
                {
                    return new CustomExceptionHandler("ISM_4000", errorList).response;
                }
                var recIds = recIdList.Split(',').ToList();
                // Split keeps the empty pieces left by doubled or trailing commas, so blank
                // entries are dropped and duplicates removed before the count check. Ids are not
                // trimmed, so " a" and "a" stay two distinct ids.
                recIds = recIds.Where(s => !string.IsNullOrWhiteSpace(s)).Distinct().ToList();
                if (recIds.Count == 0)
                {
                    return new CustomExceptionHandler("ISM_4000", new[] { "Query Parameter 'fields' must contain valid RecIds" }).response;
                }

                string iconFileName, recId;
                var iconList = new List<dynamic>();
                var iconFileNameList = new List<string>();
                var attachmentConfig = ConfigServiceAPIExtensions.GetDLAttachmentsConfiguration(context.ApplicationID());
                for (var i = 0; i < recIds.Count; i = i + 1)
                {
                    recId = recIds[i];
                    // A fresh connection is opened and disposed for each id. The bytes go into
                    // iconList, which is typed dynamic, so the later Write call resolves at run
                    // time against a byte array.
                    using (var connection = new Connection(context))
                    {
                        // Fetch filename
                        iconFileName = AttachmentsController.GetAttachmentNameById(connection, recId, context); //UploadedFileName is the file's name.
                                                                                                                // Fetch Attachment       
                        var icon = AttachmentsController.GetAttachmentById(connection, recId);
                        if (iconFileName == null)
                        {
                            return new CustomExceptionHandler("ISM_4000", new[] { "Attachment with " + recId + " not found" }).response;
                        }
                        var iconContents = new MemoryStream(AttachmentsController.ReadAttachmentBody(icon, attachmentConfig, connection));
                        iconList.Add(iconContents.ToArray());
                        iconFileNameList.Add(iconFileName);
                    }
                }
                using (var memoryStream = new MemoryStream())
                {
                    // The archive is created over the same memory stream that is read afterwards,
                    // so the stream has to outlive the archive's using block.
                    using (var archive = new ZipArchive(memoryStream, ZipArchiveMode.Create, true)) // Leave the memory stream open after the archive is disposed.
                    {

                        for (var i = 0; i < iconList.Count; i = i + 1)
                        {
                            // Entries are named after the stored file names, in the order of
                            // recIds; Fastest compression favours speed over size.
                            using (var entryStream = archive.CreateEntry(iconFileNameList[i], CompressionLevel.Fastest).Open())
                            {
                                entryStream.Write(iconList[i], 0, iconList[i].Length);
                            }
                        }
                    }
                    // This is reached only after the archive has been disposed, which is when
                    // ZipArchive writes its central directory, so memoryStream.ToArray() returns a
                    // complete zip file.
                    var result = new HttpResponseMessage(HttpStatusCode.OK);
                    result.Content = new ByteArrayContent(memoryStream.ToArray());
                    result.Content.Headers.ContentDisposition = new System.Net.Http.Headers.ContentDispositionHeaderValue("attachment") { FileName = "Images.zip", };
                    result.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/zip");
                    return ResponseMessage(result);
                }
            }
            catch (Exception e)
            {
                return new CustomExceptionHandler("ISM_5000").response;
            }


        }


        /// <summary>
        /// Loads the parameter form of a request offering, serializes it with $type markers into a
        /// JObject, and rewrites the parameter defaults in place before returning it. RecId is used
        /// as the subscription id. For each category it collects constant numeric defaults, shifts
        /// datetime and time defaults by the client's timeZone, evaluates expressions whose
        /// variables are all known constants, and renames keys in the price-expression trees.
        /// </summary>
        [HttpGet, Route("api/rest/ServiceRequest/PackageData/{RecId}/{customerLocation}")]
        public IHttpActionResult GetPackageData(string RecId, string customerLocation, int timeZone = 0)
        {
            var context = (ISessionContext)Request.Properties[ContextConst.SessionContext];
            string subscriptionId = RecId;
            // The culture cookie is applied to the session before the try block, so it is in
            // effect for every load and message that follows.
            SetCultureUsingCookie();
            try
            {
                if (subscriptionId == null) { throw new ArgumentNullException("Subscription ID"); }

                using (var connection = new Connection(context))
                {
                    // GetFormSubscriptionData is passed in to attach layout metadata to the
                    // subscription; the second delegate hands the subscription back unchanged.
                    var responseFormObj = ServiceReqSubscriptionController.GetSubscriptionData(subscriptionId, customerLocation, connection, context, GetFormSubscriptionData, (subscription, sessionContext) => subscription);
                    ServiceReqSubscriptionController.PrepareExpressionsForClient(responseFormObj, context, connection);

                    var binder = new KnownTypesBinder { KnownTypes = new List<Type> { typeof(Currency) } };
                    // TypeNameHandling.Objects writes a $type property on each serialized object.
                    // KnownTypesBinder.BindToName makes that value the type's full name with no
                    // assembly part, and FormatPriceExpression later renames these keys inside
                    // price trees.
                    var settings = new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Objects, Binder = binder };

                    var newJsonSerializer = new JsonSerializer();
                    newJsonSerializer.TypeNameHandling = TypeNameHandling.None;
                    // The form is serialized to text and parsed back so it can be edited as JSON
                    // tokens. All later edits address a parameter by the index path
                    // jsonClone["lstParamCategories"][l]["lstParameters"][k].
                    JObject jsonClone = JsonReadWrite.JObjectCustomWrapper.Parse(JsonConvert.SerializeObject(responseFormObj, settings));


                    // Each category goes through all three passes (collect and shift, evaluate,
                    // price trees) before the next category starts.
                    var count = jsonClone["lstParamCategories"].Count();
                    // dict maps parameter names to constant numeric defaults. It is not cleared
                    // between categories, so an expression can use constants from its own category
                    // or an earlier one, but not from a later one.
                    var dict = new Dictionary<string, dynamic>();
                    var types = new List<string> { "number", "text" };// Type of parameters to test constant references for.
                    // res holds the expressions of the current category that wait to be evaluated.
                    // It is cleared when each category starts, and its paramIndex values index
                    // into that category's parameter list.
                    var res = new List<object>();
                    for (var l = 0; l < count; l++)
                    {
                        res.Clear();
                        var lstParamCount = jsonClone["lstParamCategories"][l]["lstParameters"].Count();
                        for (var k = 0; k < lstParamCount; k++)
                        {
                            var param = jsonClone["lstParamCategories"][l]["lstParameters"][k];
                            var type = param.Value<string>("strType");
                            var paramName = param.Value<string>("strName");
                            dynamic paramValue = param.Value<object>("valueExpression");
                            var paramStrValue = param.Value<string>("strValueExpression");
                            // A parameter with no name, no type, or an empty expression string is
                            // left untouched by both the constant and the date handling.
                            if (paramName != null && paramStrValue != null && type != null && paramStrValue != string.Empty)
                            {

                                if (types.Contains(type))
                                {
                                    var isConstant = true;
                                    var variables = paramValue["FieldRefs"];

                                    // FieldRefs lists the fields an expression refers to. An empty
                                    // list marks a constant; any reference queues the expression
                                    // for the second pass.
                                    if (variables.Count > 0)
                                    {
                                        isConstant = false;
                                    }
                                    if (isConstant)
                                    {

                                        // Only numeric constants go into dict, and only when
                                        // strDefaultValue parses as a double. A text constant is
                                        // neither stored nor queued.
                                        if (type == "number")
                                        {
                                            if (double.TryParse(param.Value<string>("strDefaultValue"), out var number))
                                            {
                                                dict[paramName] = number;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // A queued entry keeps the parameter index, the raw
                                        // expression text and the FieldRefs array, which
                                        // ParseExpression later uses to recognise variable names.
                                        var exp = new Dictionary<string, object>();
                                        exp["paramIndex"] = k;
                                        exp["expression"] = paramStrValue;
                                        exp["variables"] = variables;
                                        res.Add(exp);
                                    }
                                }

                                // This check is independent of the number/text handling above and
                                // applies only to datetime and time parameters.
                                if (type == "datetime" || type == "time")
                                {

                                    // A zero timeZone leaves the parameter unchanged and adds no
                                    // timeZone property.
                                    if (timeZone != 0)
                                    {
                                        try
                                        {
                                            // timeZone is in minutes and its sign is flipped. For
                                            // example, timeZone -120 gives an offset of +2 hours,
                                            // so a default of 08:00 becomes 10:00 and "02:00" is
                                            // stored as timeZone.
                                            var offset = new TimeSpan(0, 0, timeZone * -1, 0);
                                            var date = DateTime.Parse(param.Value<string>("strDefaultValue"));
                                            var final = date.Add(offset);
                                            // The shifted value carries no zone designator; the
                                            // offset is reported separately in the timeZone
                                            // property.
                                            var offsetString = final.ToString("yyyy-MM-ddTHH:mm:ss");
                                            string hours = offset.Hours.ToString();
                                            hours = hours.Length == 1 ? "0" + hours : hours;
                                            var minutes = offset.Minutes.ToString();
                                            minutes = minutes.StartsWith("-") ? minutes.Remove(0, 1) : minutes; // if offset remove the - at the beginning of the string.
                                            minutes = minutes.Length == 1 ? "0" + minutes : minutes;
                                            var offsetMinutesString = hours + ":" + minutes;
                                            var newProperty = new JProperty("timeZone", offsetMinutesString);
                                            // AddAfterSelf on the strDefaultValue property places
                                            // timeZone directly after it, inside the same
                                            // parameter object.
                                            jsonClone["lstParamCategories"][l]["lstParameters"][k]["strDefaultValue"].Parent.AddAfterSelf(newProperty);


                                            // All three default fields receive the same shifted
                                            // string, so the displayed values match the stored
                                            // value.
                                            var modProps = new List<string>(); // Replace all the values in the different properties.
                                            modProps.Add("strDefaultValue");
                                            modProps.Add("strDefaultDisplayValue");
                                            modProps.Add("strDefaultPureDisplayValue");

                                            foreach (var prop in modProps)
                                            {
                                                var dateWithOffset = new JProperty(prop, offsetString);
                                                jsonClone["lstParamCategories"][l]["lstParameters"][k][prop].Parent.Replace(dateWithOffset);
                                            }
                                            // The expression is rewritten in the $("...") literal
                                            // form, holding the same shifted value as the
                                            // defaults.
                                            var dateWithOffsetExp = "$(\"" + offsetString + "\")";
                                            var strExp = new JProperty("strValueExpression", dateWithOffsetExp);
                                            jsonClone["lstParamCategories"][l]["lstParameters"][k]["strValueExpression"].Parent.Replace(strExp);
                                        }
                                        catch (Exception e)
                                        {
                                            // A single unparsable date aborts the whole response
                                            // with ISM_5000 and this message; the other parameters
                                            // are not returned.
                                            return new CustomExceptionHandler("ISM_5000", new[] { "Invalid default datetime date in Request Offering." }).response;
                                        }
                                    }
                                }

                            }

                        }

                        // The second pass runs after the category's first pass, so dict already
                        // holds every numeric constant of this category, whatever order the
                        // parameters come in.
                        for (int m = 0; m < res.Count; m++)
                        {
                            var exp = (Dictionary<string, object>)res[m];
                            int pIndex = (int)exp["paramIndex"];
                            String expression = (String)exp["expression"];
                            dynamic variables = exp["variables"];
                            // Example: the expression $("a")*2, with a FieldRefs entry whose Value
                            // is "a" and dict["a"] = 4, is tokenized as (, a, ), *, 2. It is then
                            // linked to (, 4, ), *, 2, and EvaluateExpression returns 8.
                            List<ExpressionToken> tokenized = ParseExpression(expression, variables);
                            // null means the text held a token that is neither a number, an
                            // operator nor a known variable; the parameter keeps its stored
                            // defaults.
                            if (tokenized != null)
                            {
                                bool unresolvedVars = false;
                                List<ExpressionLinkedToken> linkTokens = new List<ExpressionLinkedToken>();
                                for (int i = 0; i < tokenized.Count; i++)
                                {

                                    ExpressionLinkedToken newToken = new ExpressionLinkedToken();
                                    newToken.type = tokenized[i].type;
                                    switch (tokenized[i].type)
                                    {
                                        case "number":
                                            newToken.type = "number";
                                            newToken.valueToken = double.Parse(tokenized[i].token);

                                            break;
                                        // A variable becomes a number token whose value comes from
                                        // dict. If its name is not in dict, the expression is
                                        // marked unresolved: the token is skipped and nothing is
                                        // written back for this parameter.
                                        case "variable":
                                            newToken.type = "number";
                                            if (dict.ContainsKey(tokenized[i].token))
                                            {
                                                newToken.valueToken = dict[tokenized[i].token];
                                            }
                                            else
                                            {
                                                unresolvedVars = true;
                                                continue;
                                            }
                                            break;
                                        case "operator":
                                            newToken.type = "operator";
                                            newToken.operatorToken = tokenized[i].token;
                                            break;
                                        // Tokens of any other type are dropped from the linked
                                        // list.
                                        default:
                                            continue;
                                    }
                                    linkTokens.Add(newToken);
                                }

                                if (!unresolvedVars)
                                {
                                    // EvaluateExpression throws on division by zero or on a
                                    // malformed token order. The outer catch turns that into
                                    // ISM_5000 and includes the exception message.
                                    var finalNumber = EvaluateExpression(linkTokens);
                                    // double.ToString uses the current thread culture, so the
                                    // decimal separator of the written default follows that
                                    // culture.
                                    var formattedNumber = finalNumber.ToString();

                                    // All three default fields get the same result and
                                    // isCalculated is set to true. Each of these properties must
                                    // already exist, because Replace is called through the Parent
                                    // of the existing token.
                                    var newProperty = new JProperty("strDefaultValue", formattedNumber);
                                    jsonClone["lstParamCategories"][l]["lstParameters"][pIndex]["strDefaultValue"].Parent.Replace(newProperty);

                                    newProperty = new JProperty("strDefaultPureDisplayValue", formattedNumber);
                                    jsonClone["lstParamCategories"][l]["lstParameters"][pIndex]["strDefaultPureDisplayValue"].Parent.Replace(newProperty);

                                    newProperty = new JProperty("strDefaultDisplayValue", formattedNumber);
                                    jsonClone["lstParamCategories"][l]["lstParameters"][pIndex]["strDefaultDisplayValue"].Parent.Replace(newProperty);

                                    newProperty = new JProperty("isCalculated", true);
                                    jsonClone["lstParamCategories"][l]["lstParameters"][pIndex]["isCalculated"].Parent.Replace(newProperty);
                                }

                            }
                        }
                        // The third pass renames keys in each parameter's priceExpression tree. A
                        // parameter whose priceExpression has no values, or no Tree, is skipped.
                        for (int i = 0; i < lstParamCount; i++)
                        {
                            var priceExpressionNode = jsonClone["lstParamCategories"][l]["lstParameters"][i]["priceExpression"];
                            if (priceExpressionNode.HasValues && priceExpressionNode["Tree"] != null)
                            {
                                var tree = priceExpressionNode["Tree"];
                                tree = FormatPriceExpression(tree);
                                jsonClone["lstParamCategories"][l]["lstParameters"][i]["priceExpression"]["Tree"] = tree;
                            }
                        }
                    }
                    return Ok(jsonClone);
                }
            }
            catch (Exception e)
            {
                // Unlike most actions here, this one returns the exception message to the caller.
                return new CustomExceptionHandler("ISM_5000", new[] { e.Message }).response;
            }
        }
        /// <summary>
        /// Returns whatever RetrieveUserInfoEx builds for the session's user; recIdList does not
        /// take part.
        /// </summary>
        [HttpGet, Route("api/rest/ServiceRequest/UserInfo")]
        public IHttpActionResult GetUserInfo(string recIdList = null)
        {
            var context = (ISessionContext)Request.Properties[ContextConst.SessionContext];
            try
            {
                return Ok(UserInfoController.RetrieveUserInfoEx(context));
            }
            catch (Exception e)
            {
                return new CustomExceptionHandler("ISM_5000").response;
            }
        }

        /// <summary>
        /// Dispatches on operation. "edit" returns the offering form overlaid with the request's
        /// saved values; "ValidationList" runs a validation list query described by the JSON body;
        /// "isEditable" returns the editability flag; "flat" returns the request as one-level
        /// key/value pairs. Anything else, including no operation, returns the request JSON with
        /// requestEditPermission added. The edit and default branches are cached for 30 seconds per
        /// request, application and login.
        /// </summary>
        [HttpGet, Route("api/rest/ServiceRequest/{key}/{operation?}")]
        public IHttpActionResult GetRequest(string key, string operation = null, int timeZone = 0)
        {
            var context = (ISessionContext)Request.Properties[ContextConst.SessionContext];
            string requestId = key;
            SetCultureUsingCookie();
            try
            {
                switch (operation)
                {
                    case "edit":
                        {
                            // Example key for request R1 with timeZone -120:
                            // "R1_edit_-120_<app>_<login>". Including timeZone keeps results
                            // shifted for different client offsets apart. Every key starts with
                            // the request id and "_", which is what PostRequest relies on to clear
                            // them.
                            var cached_key = requestId + "_edit_" + timeZone + "_" + context.ApplicationID() + "_" + context.LoginID();
                            // A hit skips all database work and returns the JObject stored by an
                            // earlier call within the last 30 seconds.
                            if (CheckCache(cached_key))
                            {
                                return Ok(GetCache(cached_key));
                            }
                            else
                            {
                                using (var connection = new Connection(context))
                                {
                                    string username, userId;
                                    ServiceCatalogService.RetrieveUserInfo(connection, context, out username, out userId);
                                    scServiceReqRequest serviceRequest;
                                    try
                                    {
                                        // A null result and any exception while loading are both
                                        // reported as ISM_4004 not found.
                                        serviceRequest = ServiceReqController.GetServiceRequest(requestId, connection, context);
                                        if (serviceRequest == null)
                                        {
                                            return new CustomExceptionHandler("ISM_4004", new[] { "Service Request with ID " + requestId + " was not found." }).response;
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        return new CustomExceptionHandler("ISM_4004", new[] { "Service Request with ID " + requestId + " was not found." }).response;
                                    }
                                    // The form is rebuilt from the request's subscription and
                                    // customer location, and ApplyDraftData then overlays the
                                    // values saved on the request.
                                    var form = ServiceReqSubscriptionController.GetOfferingSubscriptionData(serviceRequest.strSubscriptionRecId, serviceRequest.strCustomerLocation, connection, context);
                                    form = DraftController.ApplyDraftData(serviceRequest, form);
                                    // Parameters of type custom and url have their three default
                                    // fields HTML-decoded; all other types are returned as stored.
                                    foreach (var paramCtegory in form.lstParamCategories.SelectMany(p => p.lstParameters).Where(p => p.strType == "custom" || p.strType == "url").ToList())
                                    {
                                        paramCtegory.strDefaultDisplayValue = HtmlHelper.DecodeHtml(paramCtegory.strDefaultDisplayValue);
                                        paramCtegory.strDefaultPureDisplayValue = HtmlHelper.DecodeHtml(paramCtegory.strDefaultPureDisplayValue);
                                        paramCtegory.strDefaultValue = HtmlHelper.DecodeHtml(paramCtegory.strDefaultValue);
                                    }
                                    // Serialization matches GetPackageData, so the edit response
                                    // carries the same $type markers and the same price-tree
                                    // renaming.
                                    var binder = new KnownTypesBinder { KnownTypes = new List<Type> { typeof(Currency) } };
                                    var settings = new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Objects, Binder = binder };

                                    var newJsonSerializer = new JsonSerializer();
                                    newJsonSerializer.TypeNameHandling = TypeNameHandling.None;
                                    JObject jsonClone = JsonReadWrite.JObjectCustomWrapper.Parse(JsonConvert.SerializeObject(form, settings));

                                    for (int c = 0; c < jsonClone["lstParamCategories"].Count(); c++)
                                    {
                                        var count = jsonClone["lstParamCategories"][c]["lstParameters"].Count();

                                        for (int i = 0; i < count; i++)
                                        {
                                            var priceExpressionNode = jsonClone["lstParamCategories"][c]["lstParameters"][i]["priceExpression"];
                                            if (priceExpressionNode.HasValues && priceExpressionNode["Tree"] != null)
                                            {
                                                var tree = priceExpressionNode["Tree"];
                                                tree = FormatPriceExpression(tree);
                                                jsonClone["lstParamCategories"][c]["lstParameters"][i]["priceExpression"]["Tree"] = tree;
                                            }
                                        }
                                    }
                                    // Convert local time to UTC time from time and datetime parameters
                                    var offset = new TimeSpan(0, 0, timeZone * -1, 0);
                                    // Unlike GetPackageData, this shifts the value held in
                                    // valueExpression.Tree.Value rather than the defaults, and it
                                    // also covers "date" parameters.
                                    var categoryCount = jsonClone["lstParamCategories"].Count();
                                    for (int i = 0; i < categoryCount; i++)
                                    {
                                        var count2 = jsonClone["lstParamCategories"][i]["lstParameters"].Count();
                                        for (int k = 0; k < count2; k++)
                                        {
                                            var obj = jsonClone["lstParamCategories"][i]["lstParameters"][k];
                                            var type = obj.Value<string>("strType");
                                            if (obj.Value<string>("strName") != null)
                                            {
                                                if (type == "datetime" || type == "time" || type == "date")
                                                {
                                                    if (timeZone != 0)
                                                    {
                                                        try
                                                        {
                                                            // A parameter whose valueExpression is empty, or
                                                            // whose Tree has no Value, is skipped silently.
                                                            var v = obj["valueExpression"].HasValues ? obj["valueExpression"]["Tree"].Value<string>("Value") : null;
                                                            if (v != null)
                                                            {
                                                                var date = DateTime.Parse(v);
                                                                var final = date.Add(offset);

                                                                string offsetString = final.ToString("yyyy-MM-ddTHH:mm:ss");

                                                                string hours = offset.Hours.ToString();
                                                                hours = hours.Length == 1 ? "0" + hours : hours;
                                                                var minutes = offset.Minutes.ToString();
                                                                minutes = minutes.StartsWith("-") ? minutes.Remove(0, 1) : minutes; // if offset remove the - at the beginning of the string.
                                                                minutes = minutes.Length == 1 ? "0" + minutes : minutes;
                                                                var offsetMinutesString = hours + ":" + minutes;

                                                                var newProperty = new JProperty("timeZone", offsetMinutesString);
                                                                // The timeZone property uses the same format as in
                                                                // GetPackageData, for example "02:00" for timeZone
                                                                // -120.
                                                                jsonClone["lstParamCategories"][i]["lstParameters"][k]["strDefaultValue"].Parent.AddAfterSelf(newProperty);

                                                                var dateWithOffset = new JProperty("value", offsetString);

                                                                jsonClone["lstParamCategories"][i]["lstParameters"][k]["valueExpression"]["Tree"]["Value"].Parent.Replace(dateWithOffset);
                                                            }
                                                        }
                                                        catch (Exception e)
                                                        {
                                                            // One unparsable value fails the whole edit
                                                            // response, and nothing is cached.
                                                            return new CustomExceptionHandler("ISM_5000", new[] { "Invalid default datetime date in Request Offering." }).response;
                                                        }


                                                    }

                                                }
                                            }
                                        }
                                    }

                                    // Only a fully transformed result is cached, because every
                                    // early return comes before this point. AddCache does not
                                    // replace an entry that is already there.
                                    AddCache(cached_key, jsonClone);

                                    return Ok(jsonClone);
                                }
                            }
                        }


                    case "ValidationList":
                        {
                            try
                            {
                                // The body of this GET request is read synchronously through
                                // .Result.
                                string body = Request.Content.ReadAsStringAsync().Result;
                                ValidationListModel listData = new ValidationListModel();

                                listData = JsonReadWrite.JsonSerializer.Instance.Deserialize<ValidationListModel>(body);
                                // The key is passed on as the request id. enhancedLimit raises the
                                // row limit from 200 to LIST_MAX.
                                List<List<object>> vListData = SCValidationListController.QueryValidParameterValues(requestId, listData.strValidationRecId, listData.strValidationName, listData.query, listData.strCustomerLocation, listData.parameterConfig, listData.constraintParams, listData.enhancedLimit ? LIST_MAX : 200, listData.values, context);
                                return Ok(vListData);
                            }
                            catch (Exception e)
                            {
                                return new CustomExceptionHandler("ISM_5000").response;
                            }
                        }

                    case "isEditable":
                        {
                            using (var connection = new Connection(context))
                            {
                                // Only the boolean is returned, and it is never cached.
                                var isEditable = ServiceReqController.IsRequestEditableSda(requestId, connection, context);
                                return Ok(isEditable);
                            }
                        }
                    default:
                        {
                            // The default key, for example "R1_<app>_<login>", also starts with
                            // the request id and "_".
                            var cached_key = requestId + "_" + context.ApplicationID() + "_" + context.LoginID();
                            // "flat" always bypasses the cache and is never cached itself, because
                            // the cached value is the unflattened JObject.
                            if (operation != "flat" && CheckCache(cached_key))
                            {
                                return Ok(GetCache(cached_key));
                            }
                            else
                            {
                                using (var connection = new Connection(context))
                                {
                                    //Request
                                    string username, userId;
                                    ServiceCatalogService.RetrieveUserInfo(connection, context, out username, out userId);
                                    // GetServiceRequestData receives the user id and name resolved
                                    // for the session just above.
                                    scServiceReqRequest serviceRequests = ServiceReqController.GetServiceRequestData(requestId, connection, userId, username, context);
                                    //whether the service request is editable?
                                    bool isEditable = ServiceReqController.IsRequestEditableSda(requestId, connection, context);
                                    var responseServiceRequestObj = Newtonsoft.Json.Linq.JObject.FromObject(serviceRequests);
                                    // requestEditPermission is added to the JObject itself, so the
                                    // flag is part of both the cached and the flattened output.
                                    responseServiceRequestObj.Add("requestEditPermission", isEditable);
                                    if (operation == "flat")
                                    {
                                        var flatJson = Flatten(responseServiceRequestObj);
                                        return Ok(flatJson);
                                    }

                                    AddCache(cached_key, responseServiceRequestObj);

                                    return Ok(responseServiceRequestObj);
                                }

                            }
                        }
                }
            }
            catch (Exception e)
            {
                return new CustomExceptionHandler("ISM_5000").response;
            }
        }

        /// <summary>
        /// Returns the values of the requested fields through GetBOFieldValues for vListRecId and
        /// RecId. For example, fields "a,,b,a" asks for ["a","b"], while "," leaves nothing and
        /// returns ISM_4000.
        /// </summary>
        [HttpGet, Route("api/rest/ServiceRequest/{RecId}/FieldList/{vListRecId}")]
        public IHttpActionResult GetFieldList(string RecId, string vListRecId, string fields = null)
        {
            var context = (ISessionContext)Request.Properties[ContextConst.SessionContext];
            try
            {
                string[] errorList = new string[0];
                if (fields == null) { Array.Resize(ref errorList, errorList.Length + 1); errorList[errorList.Length - 1] = "Required Query Parameter 'fields' is missing."; }

                if (errorList.Length != 0)
                {
                    return new CustomExceptionHandler("ISM_4000", errorList).response;
                }
                var fieldsList = fields.Split(',').ToList();
                fieldsList = fieldsList.Where(s => !string.IsNullOrWhiteSpace(s)).Distinct().ToList();
                if (fieldsList.Count == 0)
                {
                    return new CustomExceptionHandler("ISM_4000", new[] { "Query Parameter 'fields' must be non-empty" }).response;
                }

                var fieldValues = ServiceReqController.GetBOFieldValues(vListRecId, RecId, fieldsList, context);

                return Ok(fieldValues);

            }
            catch (Exception e)
            {
                return new CustomExceptionHandler("ISM_5000").response;
            }
        }

        /// <summary>
        /// Creates a service request from a JSON SubmitRequestModel body. After checking the
        /// required fields and rewriting DateTime parameters with an explicit offset, it submits
        /// once to create the record. It then uploads the files whose tokens came from
        /// PostAttachment against the new record id and, if all of them succeeded, submits again as
        /// an update that carries the stored attachments. Enhanced list parameters are saved last,
        /// and their failures only add text to ErrorText.
        /// </summary>
        [HttpPost, Route("api/rest/ServiceRequest/new")]
        public IHttpActionResult PostNewRequest()
        {
            var sessionContext = (ISessionContext)Request.Properties[ContextConst.SessionContext];
            string[] errorList = new string[0];
            string[] warningList = new string[0];
            try
            {
                string body = Request.Content.ReadAsStringAsync().Result;

                //deserialize json to object
                SubmitRequestModel submitModel = new SubmitRequestModel();

                // The body is read twice. The typed model may hold DateTime objects for date-like
                // strings, while the raw JObject, read with DateParseHandling.None, keeps each
                // value's original text so the code below can tell whether it ended in Z.
                submitModel = JsonReadWrite.JsonSerializer.Instance.Deserialize<SubmitRequestModel>(body);

                var rawJson = new Newtonsoft.Json.Linq.JObject();
                using (var reader = new Newtonsoft.Json.JsonTextReader(new StringReader(body)))
                {
                    // read the json as objects, but don't convert date strings to DateTime.
                    reader.DateParseHandling = Newtonsoft.Json.DateParseHandling.None;
                    rawJson = Newtonsoft.Json.Linq.JObject.Load(reader);
                }
                var parameters = rawJson["parameters"];

                var attachmentTokens = submitModel.attachmentTokens; // Tokens of files to be uploaded

                // Each name is looked up as a public field through reflection; a null value counts
                // as missing and adds "<name> missing" to errorList.
                var requiredList = new List<string> { "subscriptionId", "parameters", "attachmentsToDelete", "strUserId", "strCustomerLocation", "formName", "delayedFulfill" };

                for (var i = 0; i < requiredList.Count; i++)
                {
                    var required = requiredList[i];

                    if (submitModel.GetType().GetRuntimeField(required).GetValue(submitModel) == null)
                    {
                        Array.Resize(ref errorList, errorList.Length + 1);
                        errorList[errorList.Length - 1] = required + " missing";
                    }
                }
                if (errorList.Length != 0)
                {
                    return new CustomExceptionHandler("ISM_4000", errorList).response;
                }

                // localOffset is in minutes with its sign flipped, as in GetPackageData:
                // localOffset -120 gives an offset of +02:00.
                var offset = new TimeSpan(0, 0, submitModel.localOffset * -1, 0); // the offset of the datetime is converted to a string with the format hh:mm

                // parameterList refers to the same dictionary as submitModel.parameters, so
                // assignments through it change the model that is submitted.
                var parameterList = submitModel.parameters;
                // The keys are copied with ToList because the loop replaces values in the same
                // dictionary, and changing a Dictionary while its keys are being enumerated
                // throws.
                foreach (String name in submitModel.parameters.Keys.ToList())
                {
                    // Only DateTime values are rewritten, and only when the offset is not zero;
                    // other values are submitted unchanged.
                    if (submitModel.parameters[name] != null && submitModel.parameters[name].GetType().Name == "DateTime" && offset.TotalSeconds != 0)
                    {
                        try
                        {
                            DateTime date = (DateTime)submitModel.parameters[name];
                            // With localOffset -120, a raw value ending in "T08:00:00Z" is shifted
                            // by +2 hours and stored as "…T10:00:00+02:00". A raw value without Z
                            // keeps its clock time and only gains "+02:00".
                            if (((JValue)parameters[name]).ToString().ToString().EndsWith("Z"))
                            {
                                date = date.Add(offset);
                            }
                            string offsetString = date.ToString("yyyy-MM-ddTHH:mm:ss");

                            // Math.Abs strips the sign from hours and minutes, and the sign is
                            // added once in front. For example, localOffset 330 gives an offset of
                            // -5:30 and a suffix of "-05:30".
                            string hours = Math.Abs(offset.Hours).ToString();
                            hours = hours.Length == 1 ? "0" + hours : hours;
                            var minutes = Math.Abs(offset.Minutes).ToString();
                            minutes = minutes.Length == 1 ? "0" + minutes : minutes;
                            var offsetMinutesString = hours + ":" + minutes;

                            parameterList[name] = offsetString + (offset < TimeSpan.Zero ? "-" : "+") + offsetMinutesString;
                        }
                        catch (Exception e)
                        {
                            // A failure while converting any one parameter returns ISM_5000 for
                            // the whole request, before anything is saved.
                            return new CustomExceptionHandler("ISM_5000").response;

                        }
                    }
                }
                using (var connection = new Connection(sessionContext))
                {

                    // Both throws here are caught by the outer catch and end as ISM_5000. The
                    // required-field check has already rejected null, but an empty string still
                    // reaches this point.
                    if (string.IsNullOrEmpty(submitModel.strUserId))
                    {
                        throw new Exception(S._S("Invalid user for request."));
                    }
                    var userId = submitModel.strUserId;
                    // A GUID is used directly as the user record id. Anything else is resolved to
                    // a record id through Authorization, and a failure there ends as "Invalid User
                    // ID".
                    if (!Guid.TryParse(submitModel.strUserId, out var userGuid))
                    {   // if argument was not a valid guid       
                        try
                        {
                            userId = Authorization.GetUserBusinessObjectID(submitModel.strUserId, sessionContext);
                        }
                        catch (Exception ex)
                        {
                            throw new SaaSException(S._S("Invalid User ID"));
                        }
                    }
                    if (string.IsNullOrEmpty(submitModel.strOrgUnit))
                    {
                        // When no org unit is given, the user's own org unit is filled in and then
                        // used by both submissions.
                        submitModel.strOrgUnit = OrganizationalUnitController.GetOrgUnitIdUserBelongsTo("RecId", userId, sessionContext); // user's organizational unit 

                    }

                    // The first submission creates the record with the fixed
                    // "ServiceReqHeader.New" form and the client's own attachmentsToUpload. The
                    // delegates supply a new ExecuteAction, the attachments configuration, the
                    // SMTP settings for each application, and a reader that loads attachment bytes
                    // through AttachmentSend.
                    var response = ServiceReqController.SubmitRequestForUser(
                    submitModel.subscriptionId,
                    null, // a new service request is created, not updated. The token is provided as null.
                    submitModel.parameters,
                    submitModel.attachmentsToDelete,
                    submitModel.attachmentsToUpload,
                    userId,
                    submitModel.strOrgUnit,
                    "ServiceReqHeader.New",
                    submitModel.strCustomerLocation,
                    submitModel.serviceReqData,
                    submitModel.delayedFulfill,
                    submitModel.saveReqState,
                    connection,
                    sessionContext,
                    () => { return new global::DataLayer.ExecuteAction(); },
                    () => { return ConfigServiceAPIExtensions.GetDLAttachmentsConfiguration(sessionContext.ApplicationID()); },
                    appId => ManagementInstance.GetSmtpConfig(appId),
                    (context, attachmentId, attachmentName, contentType) =>
                    {
                        var service = new AttachmentSend(context, attachmentId, attachmentName);
                        var byteArray = service.Read(contentType);
                        return byteArray;
                    },
                    null);

                    // All follow-up work needs the created request, so nothing more runs when the
                    // first submission returned no requests.
                    if (response.ServiceRequests.Count > 0)
                    {
                        // Handle attachments

                        var requestId = response.ServiceRequests[0].strRequestRecId;
                        var attachmentsToUpload = new List<string[]>();
                        var attachmentTokenUploads = new List<string>();

                        if (attachmentTokens != null)
                        {
                            foreach (var token in attachmentTokens)
                            {
                                // ValidateAttachment only checks that the token is still in the
                                // static in-memory store. A token older than its 180-second
                                // lifetime, or one issued by another application instance, is
                                // reported as invalid.
                                if (ValidateAttachment(token))
                                {
                                    var attachmentData = (AttachmentMemory)ReadAttachment(token); // File details is return as part of the result.

                                    // The file is written against the new request id. Only
                                    // successful uploads are kept, as [message, file name] pairs,
                                    // for the second submission; the cast requires the concrete
                                    // SessionContext.
                                    var uploadResult = UploadAttachment(attachmentData, (SessionContext)sessionContext, requestId);
                                    if (uploadResult.IsUploaded)
                                    {
                                        attachmentsToUpload.Add(new[] { uploadResult.Message, uploadResult.FileName });
                                        attachmentTokenUploads.Add(token);
                                    }
                                    else
                                    {
                                        Array.Resize(ref warningList, warningList.Length + 1);
                                        warningList[warningList.Length - 1] = "Failed to save file: " + uploadResult.FileName;
                                    }
                                }
                                else
                                {
                                    Array.Resize(ref warningList, warningList.Length + 1);
                                    warningList[warningList.Length - 1] = "Invalid Token: " + token;
                                }
                            }
                            // The second submission happens only when every token was valid and
                            // every upload succeeded. Otherwise the stored files are left to the
                            // expiry timer and the response carries the warnings.
                            if (warningList.Length == 0)
                            {
                                // Remove files from memory after migration
                                foreach (var token in attachmentTokenUploads)
                                {
                                    DeleteAttachment(token); // Dispose of files and validation object
                                }

                                // The second submission updates the record just created by passing
                                // its id instead of null. It uses the client's formName and the
                                // uploaded attachment pairs in place of the client's
                                // attachmentsToUpload, and its result replaces response.
                                response = ServiceReqController.SubmitRequestForUser(
                                submitModel.subscriptionId,
                                response.ServiceRequests[0].strRequestRecId,
                                submitModel.parameters,
                                submitModel.attachmentsToDelete,
                                attachmentsToUpload,
                                userId,
                                submitModel.strOrgUnit,
                                submitModel.formName,
                                submitModel.strCustomerLocation,
                                submitModel.serviceReqData,
                                submitModel.delayedFulfill,
                                submitModel.saveReqState,
                                connection,
                                sessionContext,
                                () => { return new global::DataLayer.ExecuteAction(); },
                                () => { return ConfigServiceAPIExtensions.GetDLAttachmentsConfiguration(sessionContext.ApplicationID()); },
                                appId => ManagementInstance.GetSmtpConfig(appId),
                                (context, attachmentId, attachmentName, contentType) =>
                                {
                                    var service = new AttachmentSend(context, attachmentId, attachmentName);
                                    var byteArray = service.Read(contentType);
                                    return byteArray;
                                },
                                null);
                            }

                        }


                        // Enhanced List Parameters
                        try
                        {
                            // This runs only when the latest submission succeeded and enhancedList
                            // is set. Each list is saved on its own, so one failure does not stop
                            // the others.
                            if (response.IsSuccess && submitModel.enhancedList) //If submission succeeded
                            {
                                var servicerequest = response.ServiceRequests[0];
                                for (var i = 0; i < submitModel.enhancedListData.Count; i++) // for each enhancedlist saved
                                {
                                    try
                                    {
                                        // With listParameterSelectAll set, an empty value list is
                                        // sent and the select-all flag carries the choice.
                                        updateList(servicerequest.strRequestRecId, submitModel.strCustomerLocation, servicerequest.strSubscriptionRecId, submitModel.enhancedListData[i].listParameterRecId, submitModel.enhancedListData[i].listParameterSelectAll ? new List<string>() : submitModel.enhancedListData[i].listParametervalues, submitModel.enhancedListData[i].listParameterSelectAll, false, 0, sessionContext);
                                    }
                                    catch
                                    {
                                        // i + 1 makes the list number in the message 1-based.
                                        response.ErrorText += "List Parameter " + (i + 1) + " was not saved.";
                                        _logger.LogError("APP-RESTSR-05606", SubSystemID.SelfService_ServiceCatalog_RESTAPI, new LoggingContext(sessionContext.ApplicationID()), new Exception("Enhanced List Error"), "ServiceRequestController(U) - List(" + submitModel.enhancedListData[i].listParameterRecId + ") Submit has failed for SR-" + response.ServiceRequests[0].strRequestRecId, null);
                                    }
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            response.ErrorText += "List Parameters were not saved.";
                            _logger.LogError("APP-RESTSR-05606", SubSystemID.SelfService_ServiceCatalog_RESTAPI, new LoggingContext(sessionContext.ApplicationID()), new Exception("Enhanced List Error"), "ServiceRequestController(U) - List Submit has failed for SR-" + response.ServiceRequests[0].strRequestRecId, null);
                        }

                        // Warnings are added to the output only when the client sent
                        // attachmentTokens, even if the warning list is empty.
                        if (attachmentTokens != null)
                        {
                            var responseWithWarnings = JObject.FromObject(response);
                            responseWithWarnings.Add(new JProperty("warnings", warningList));
                            return Ok(responseWithWarnings);
                        }

                    }

                    return Ok(response);
                }
            }
            catch (Exception e)
            {
                return new CustomExceptionHandler("ISM_5000").response;
            }

        }

        /// <summary>
        /// Updates an existing request identified by key, or, with operation "ValidationList",
        /// answers a validation list query. Before updating it drops the cached reads of the
        /// request, checks the body like PostNewRequest, rewrites DateTime parameters and submits
        /// with the existing id. It then evaluates workflow triggers against the submitted
        /// serviceReqData and inserts an event row for each match. The submission result is
        /// returned only for operation "response"; otherwise the answer is an empty 200.
        /// </summary>
        [HttpPost, Route("api/rest/ServiceRequest/{key}/{operation?}")]
        public IHttpActionResult PostRequest(string key, string operation = null)
        {
            var sessionContext = (ISessionContext)Request.Properties[ContextConst.SessionContext];
            SetCultureUsingCookie();
            try
            {
                string body = Request.Content.ReadAsStringAsync().Result;

                string requestId;

                if (operation == "ValidationList")
                {
                    try
                    {
                        requestId = key;
                        //deserialize json to object
                        ValidationListModel listData = new ValidationListModel();

                        listData = JsonReadWrite.JsonSerializer.Instance.Deserialize<ValidationListModel>(body);
                        // enhancedLimit raises the row limit from 200 to LIST_MAX.
                        List<List<object>> vListData = SCValidationListController.QueryValidParameterValues(requestId, listData.strValidationRecId, listData.strValidationName, listData.query, listData.strCustomerLocation, listData.parameterConfig, listData.constraintParams, listData.enhancedLimit ? LIST_MAX : 200, listData.values, sessionContext);
                        List<List<object>> vListDataJSON = new List<List<object>>();
                        // Values whose type lies outside the System namespace are converted to
                        // JObject so they serialize as plain property bags. If a conversion fails,
                        // the raw value is used, and nulls are kept as placeholders so each row
                        // keeps its shape.
                        for (var i = 0; i < vListData.Count; i = i + 1)
                        {
                            vListDataJSON.Add(new List<object>());
                            for (var j = 0; j < vListData[i].Count; j = j + 1)
                            {
                                if (vListData[i][j] != null)
                                {
                                    if (vListData[i][j].GetType().FullName.Split(new[] { '.' })[0] != "System")
                                    {
                                        try
                                        {
                                            var i1 = Newtonsoft.Json.Linq.JObject.FromObject(vListData[i][j]);
                                            vListDataJSON[i].Add(i1);
                                        }
                                        catch (Exception e)
                                        {
                                            vListDataJSON[i].Add(vListData[i][j]);
                                        }
                                    }
                                    else { vListDataJSON[i].Add(vListData[i][j]); }
                                }
                                else { vListDataJSON[i].Add(null); }

                            }
                        }

                        return Ok(vListDataJSON);
                    }
                    catch (Exception e)
                    {
                        return new CustomExceptionHandler("ISM_5000").response;
                    }
                }
                requestId = key;

                // Clearing cache of each tenant and user, and the edit cache of each time zone
                var cached_id = requestId + "_";
                // For key "R1" this removes "R1_<app>_<login>" and every "R1_edit_<tz>_…" entry,
                // for all tenants and users. The trailing underscore stops "R10_…" from matching,
                // and ToList takes a snapshot of the keys before removal starts.
                foreach (var cachedKey in MemoryCache.Default.Select(c => c.Key).Where(k => k.StartsWith(cached_id, StringComparison.Ordinal)).ToList())
                {
                    DeleteCache(cachedKey);
                }



                //deserialize json to object
                SubmitRequestModel submitModel = new SubmitRequestModel();

                submitModel = JsonReadWrite.JsonSerializer.Instance.Deserialize<SubmitRequestModel>(body);

                //validate required fields
                List<string> requiredList = new List<string> { "subscriptionId", "parameters", "attachmentsToDelete", "strUserId", "strCustomerLocation", "formName", "delayedFulfill" };

                string[] errorList = new string[0];


                for (int i = 0; i < requiredList.Count; i++)
                {
                    string required = requiredList[i];

                    // Same reflection-based required-field check as in PostNewRequest.
                    if (submitModel.GetType().GetRuntimeField(required).GetValue(submitModel) == null)
                    {
                        Array.Resize(ref errorList, errorList.Length + 1);
                        errorList[errorList.Length - 1] = required + " missing";
                    }
                }

                if (errorList.Length != 0)
                {
                    return new CustomExceptionHandler("ISM_4000", errorList).response;
                }

                using (Connection connection = new Connection(sessionContext))
                {
                    if (string.IsNullOrEmpty(submitModel.strUserId))
                    {
                        throw new Exception(S._S("Invalid user for request."));
                    }
                    string userId = submitModel.strUserId;
                    Guid userGuid;
                    // A value that is not a GUID is resolved to the user's record id; a failure
                    // there ends as ISM_5000 through the outer catch.
                    if (!Guid.TryParse(submitModel.strUserId, out userGuid))
                    {   // if argument was not a valid guid
                        try
                        {
                            userId = Authorization.GetUserBusinessObjectID(submitModel.strUserId, sessionContext);
                        }
                        catch (Exception ex)
                        {
                            throw new SaaSException(S._S("Invalid User ID"));
                        }
                    }
                    if (string.IsNullOrEmpty(submitModel.strOrgUnit))
                    {
                        submitModel.strOrgUnit = OrganizationalUnitController.GetOrgUnitIdUserBelongsTo("RecId", userId, sessionContext); // user's organizational unit 

                    }

                    // the offset of the datetime is converted to a string with the format hh:mm
                    TimeSpan offset = new TimeSpan(0, 0, submitModel.localOffset * -1, 0);
                    // parameterList is the same dictionary as submitModel.parameters, and the keys
                    // are copied first so values can be replaced during the loop.
                    var parameterList = submitModel.parameters;
                    foreach (String name in submitModel.parameters.Keys.ToList())
                    {
                        // Unlike PostNewRequest, every DateTime value is shifted by the offset
                        // whatever its original text, and the rewrite also happens with a zero
                        // offset, which gives a "+00:00" suffix. For example, with localOffset
                        // -60, 09:00 becomes "…T10:00:00+01:00".
                        if (submitModel.parameters[name] != null && submitModel.parameters[name].GetType().Name == "DateTime")
                        {
                            try
                            {
                                DateTime date = ((DateTime)submitModel.parameters[name]).Add(offset);
                                string offsetString = date.ToString("yyyy-MM-ddTHH:mm:ss");

                                string hours = Math.Abs(offset.Hours).ToString();
                                hours = hours.Length == 1 ? "0" + hours : hours;
                                string minutes = Math.Abs(offset.Minutes).ToString();
                                minutes = minutes.Length == 1 ? "0" + minutes : minutes;
                                string offsetMinutesString = hours + ":" + minutes;

                                parameterList[name] = offsetString + (offset < TimeSpan.Zero ? "-" : "+") + offsetMinutesString;
                            }
                            catch (Exception e)
                            {
                                return new CustomExceptionHandler("ISM_5000").response;
                            }
                        }
                    }


                    // The update carries the client's attachmentsToUpload directly; tokens from
                    // PostAttachment are not handled on this path.
                    ServiceRequestResult result = ServiceReqController.SubmitRequestForUser(
                        submitModel.subscriptionId,
                        requestId, // the existing service request is updated.
                        submitModel.parameters,
                        submitModel.attachmentsToDelete,
                        submitModel.attachmentsToUpload,
                        userId,
                        submitModel.strOrgUnit,
                        submitModel.formName,
                        submitModel.strCustomerLocation,
                        submitModel.serviceReqData,
                        submitModel.delayedFulfill,
                        submitModel.saveReqState,
                        connection,
                        sessionContext,
                        () => { return new global::DataLayer.ExecuteAction(); },
                        () => { return ConfigServiceAPIExtensions.GetDLAttachmentsConfiguration(sessionContext.ApplicationID()); },
                        appId => ManagementInstance.GetSmtpConfig(appId),
                        (context, attachmentId, attachmentName, contentType) => { var service = new AttachmentSend(context, attachmentId, attachmentName); var byteArray = service.Read(contentType); return byteArray; },
                        null);


                    // Handling workflow 
                    // Gets records related to the requestId from SR BO.
                    // Check the rule for every active workflow.
                    // If criteria is met, call WF event.
                    // Immediate run. Show success or failure in the alert.
                    if (result.IsSuccess)
                    {
                        try
                        {
                            // Workflows are looked up by the saved request's id. Each trigger is
                            // evaluated only against the serviceReqData in the body, not against
                            // the stored record.
                            var workflows = GetSRWorkFlows(result.ServiceRequests[0].strRequestRecId, sessionContext);
                            var evalResults = new Dictionary<string, bool>();

                            foreach (var workflow in workflows) // Go through each workflow and check rules
                            {
                                bool evalResult = evalTrigger(workflow.trigger, submitModel.serviceReqData);
                                // Results are keyed by workflow RecId, so a repeated id is
                                // evaluated again but inserts at most one event.
                                evalResults[workflow.RecId] = evalResult;
                            }
                            foreach (String key1 in evalResults.Keys)
                            {
                                if (evalResults[key1])
                                {
                                    try
                                    {
                                        // One event row is inserted per matching workflow, with
                                        // the workflow RecId in subscription_id and the time of
                                        // the insert in UTC.
                                        var insAction = new Insert("Bradalin_ops_workflow_event");
                                        insAction.Connection = connection;
                                        insAction.SetValue("subscription_id", key1);
                                        insAction.SetValue("bo_type", "ServiceReq");
                                        insAction.SetValue("bo_recid", result.ServiceRequests[0].strRequestRecId);
                                        insAction.SetValue("bo_tenant_id", sessionContext.ApplicationID());
                                        insAction.SetValue("event_type", 8192); // Request is submitted 0x2000
                                        insAction.SetValue("bo_lastmoddatetime", DateTime.UtcNow);
                                        insAction.SetValue("esc_service_id", 2);
                                        insAction.Execute();
                                    }
                                    catch
                                    {
                                        // A failed insert is logged and the loop moves on to the
                                        // next workflow; workflow errors never change the
                                        // response.
                                        _logger.LogError("APP-RESTSR-05603", SubSystemID.SelfService_ServiceCatalog_RESTAPI, new LoggingContext(sessionContext.ApplicationID()), "WorkFlow Trigger Error: ServiceRequestController(U) - WF(" + key1 + ") Trigger has failed for SR-" + key, null);

                                    }
                                }

                            }
                        }
                        catch
                        {
                            _logger.LogError("APP-RESTSR-05604", SubSystemID.SelfService_ServiceCatalog_RESTAPI, new LoggingContext(sessionContext.ApplicationID()), "WorkFlow Error: ServiceRequestController(U) - WF Handling error for SR-" + key, null);
                        }

                    }

                    // Callers that need the submission result have to use operation "response".
                    if (operation == "response") { return Ok(result); } else { return Ok(); }

                }
            }
            catch (Exception e)
            {
                return new CustomExceptionHandler("ISM_5000").response;
            }
        }




        /// <summary>
        /// Routes draft and cart operations to the IROActionHelper resolved from the container. It
        /// can list drafts or cart items, save a request as a draft or add it to the cart, submit
        /// the cart as a bundle, read one draft, or remove one. The body is parsed as
        /// SubmitRequestModel for every operation, and unknown operations return ISM_4000.
        /// </summary>
        [HttpPost, Route("api/rest/SelfServiceRequest/{operation}")]
        public async Task<IHttpActionResult> PostServiceRequest(string operation)
        {
            var sessionContext = (ISessionContext)Request.Properties[ContextConst.SessionContext];
            var body = await Request.Content.ReadAsStringAsync();

            //deserialize json to object
            var submitModel = JsonReadWrite.JsonSerializer.Instance.Deserialize<SubmitRequestModel>(body);
            SetCultureUsingCookie();
            try
            {
                switch (operation)
                {
                    case "draftitems":
                        {
                            // The operation name itself is passed on, so one helper call serves
                            // both the draft listing and the cart listing.
                            var requestDrafts = roActionHelper.GetServiceRequestDrafts(sessionContext, operation);
                            return Ok(requestDrafts);
                        }
                    case "cartitems":
                        {
                            var requestCart = roActionHelper.GetServiceRequestDrafts(sessionContext, operation);
                            return Ok(requestCart);
                        }
                    case "addtocart":
                    case "draft":
                        {
                            // addtocart and draft share this call and differ only by the operation
                            // string handed to the helper.
                            var result = roActionHelper.SubmitRequest(sessionContext, submitModel, operation);
                            return Ok(result);
                        }
                    case "submitcart":
                        {
                            var result = roActionHelper.SubmitBundleRequest(sessionContext, submitModel);
                            return Ok(result);
                        }
                    case "draftitem":
                        {
                            var requestDrafts = roActionHelper.GetServiceRequestDraftInfo(sessionContext, submitModel);
                            return Ok(requestDrafts);
                        }
                    case "removeitem":
                        roActionHelper.RemoveRequestById(sessionContext, submitModel);
                        // An empty 200 is returned once RemoveRequestById finishes without
                        // throwing.
                        return Ok();
                    default:
                        return new CustomExceptionHandler("ISM_4000", new[] { "Invalid Operation " + operation }).response;
                }
            }
            catch (Exception e)
            {
                return new CustomExceptionHandler("ISM_5000").response;
            }
        }

        /// <summary>
        /// Returns the categories below the parent id key as a flat list from GetCategoriesFlat.
        /// Operation "all", "top" or "all_top" also passes the pseudo-categories _All_ and _Top_
        /// along; any other operation value adds nothing.
        /// </summary>
        [HttpGet, Route("api/rest/Category/{key}/{operation?}/{hideEmpty?}")]
        public IHttpActionResult GetCategory(string key, string operation = null, string hideEmpty = "show")
        {
            var sessionContext = (ISessionContext)Request.Properties[ContextConst.SessionContext];
            SetCultureUsingCookie();
            try
            {
                string parentId = key;
                //additional operations
                //_All_ for all root categories
                //_Top_ for top 10 popular request templates

                //replacement categories are static
                List<scServiceReqCategory> replacementCategories = new List<scServiceReqCategory>();

                if (operation != null)
                {
                    switch (operation)
                    {
                        case "all":
                            replacementCategories.Add(new scServiceReqCategory() { strRecId = "_All_", strName = S._S("All categories"), strDescription = S._S("Display all available templates.") });
                            break;
                        case "top":
                            replacementCategories.Add(new scServiceReqCategory() { strRecId = "_Top_", strName = S._S("Most popular"), strDescription = S._S("Top 10 popular Request forms") });
                            break;
                        case "all_top":
                            {
                                replacementCategories.Add(new scServiceReqCategory() { strRecId = "_All_", strName = S._S("All categories"), strDescription = S._S("Display all available templates.") });
                                replacementCategories.Add(new scServiceReqCategory() { strRecId = "_Top_", strName = S._S("Most popular"), strDescription = S._S("Top 10 popular Request forms") });
                                break;
                            }
                    }
                }

                bool hide;
                // hideEmpty must be exactly "hide" or "show"; any other value, such as "yes", is
                // rejected with ISM_4000.
                if (hideEmpty == "hide")
                {
                    hide = true;
                }
                else if (hideEmpty == "show")
                {
                    hide = false;
                }
                else
                {
                    return new CustomExceptionHandler("ISM_4000", new[] { "Invalid Operation " + hideEmpty }).response;
                }

                var categoriesDefinition = ServiceReqCategoryController.GetCategoriesFlat(sessionContext, replacementCategories, hide, true, parentId);

                return Ok(categoriesDefinition);
            }

            catch (Exception e)
            {
                return new CustomExceptionHandler("ISM_5000").response;
            }
        }
        /// <summary>
        /// Adds a template to the user's service request favorites, unless the user already has 15
        /// or more, in which case it returns JSON 0 and adds nothing. There is no try/catch here,
        /// so exceptions are not converted to ISM codes.
        /// </summary>
        [HttpPost, Route("api/rest/Favorites/Add/{favoriteId}")]
        public IHttpActionResult AddFavorites(String favoriteId)
        {
            var sessionContext = (ISessionContext)Request.Properties[ContextConst.SessionContext];

            var favoriteCount = FavoritesHelper.GetCurrentUserFavoriteCount(sessionContext, FavoritesHelper.ServiceRequestFavoriteType);
            if (favoriteCount >= 15)
                return Json(0);
            var result = FavoritesHelper.AddCurrentUserFavorites(sessionContext, favoriteId, FavoritesHelper.ServiceRequestFavoriteType);
            return Json(result);
        }

        /// <summary>
        /// Returns whatever RemoveCurrentUserFavorites reports for the session's user.
        /// </summary>
        [HttpPost, Route("api/rest/Favorites/Remove/{favoriteId}")]
        public IHttpActionResult RemoveFavorites(String favoriteId)
        {
            var result = FavoritesHelper.RemoveCurrentUserFavorites((ISessionContext)Request.Properties[ContextConst.SessionContext], favoriteId, FavoritesHelper.ServiceRequestFavoriteType);
            return Json(result);
        }

        /// <summary>
        /// Lists request templates for a user in a category, with favorites flagged; an empty key
        /// means the session's user. "_Top_" returns popular templates filtered through the search,
        /// while "_All_" and real category ids are paged with page and pageSize.
        /// </summary>
        [HttpGet, Route("api/rest/Template/{key}/{categoryId?}/{searchString?}")]
        public IHttpActionResult GetCategoryTemplate(string key, string categoryId = "_All_", string searchString = "", int page = 0, int pageSize = 50)
        {
            var sessionContext = (ISessionContext)Request.Properties[ContextConst.SessionContext];
            SetCultureUsingCookie();
            try
            {
                string userId = key;
                //_Top_ for the top templates
                //_All_ for the all service request view
                using (var connection = new Connection(sessionContext))
                {
                    // Access settings
                    var migrationStatus = AccessController.IsNewSettingsExist(sessionContext, connection);
                    // The connection is used only for this settings check and is closed before the
                    // template queries run.
                    if (!migrationStatus)
                    {
                        return new CustomExceptionHandler("ISM_4000", new[] { "BO Bradalin_ServiceCatalog_Access is not found. Update your database" }).response;

                    }
                }
                // Check and handle null user
                if (string.IsNullOrEmpty(userId))
                {
                    userId = UserInfoController.RetrieveUserId(sessionContext);
                }

                // The user's location ids and org unit are passed to every template query below.
                List<String> userLocations = LocationController.GetLocationIdsByUserId(userId, false, sessionContext);

                //Prepare categories
                var userOrgId = OrganizationalUnitController.GetOrgUnitIdUserBelongsTo("RecId", userId, sessionContext);

                // An empty org unit is turned into null before it is passed on.
                if (string.IsNullOrEmpty(userOrgId))
                {
                    userOrgId = null;
                }



                var categoryResponse = new List<ServiceReqTemplateListItemWithCategories>();

                switch (categoryId)
                {
                    case "_Top_":

                        // Popular templates are fetched without search text and the full list with
                        // it. Only popular items whose strName also appears in the searched list
                        // are kept. Both calls use page 0 and size 50, so page and pageSize have
                        // no effect here.
                        var mostPopularResponse = GetServicesWithCategoriesAndFavorites(sessionContext, userOrgId, userId, userLocations, 20, "", "_Top_", null, false, false, 0, 50);
                        var response = GetServicesWithCategoriesAndFavorites(sessionContext, userOrgId, userId, userLocations, 20, searchString, "_All_", null, false, false, 0, 50);

                        for (var j = 0; j < mostPopularResponse.Count; j++)
                            if (response.Any(f => f.strName == mostPopularResponse[j].strName)) //If this service belongs to the current category
                                categoryResponse.Add(mostPopularResponse[j]);
                        break;

                    case "_All_":
                        // "_All_" and real category ids pass page and pageSize straight through.
                        categoryResponse = GetServicesWithCategoriesAndFavorites(sessionContext, userOrgId, userId, userLocations, 20, searchString, "_All_", null, false, false, page, pageSize);
                        break;

                    default:
                        categoryResponse = GetServicesWithCategoriesAndFavorites(sessionContext, userOrgId, userId, userLocations, 20, searchString, categoryId, null, false, false, page, pageSize);

                        break;
                }



                return Ok(categoryResponse);
            }
            catch (Exception e)
            {
                return new CustomExceptionHandler("ISM_5000").response;
            }
        }

        /// <summary>
        /// Works like GetCategoryTemplate for a comma-separated categoryId list. It merges the
        /// results without duplicate names, then applies paging and the $count, $top and $skip
        /// options in memory. "_Top_" and "_All_" are accepted only as the sole category.
        /// </summary>
        [HttpGet, Route("api/rest/Template/{key}/batch/{searchString?}")]
        public IHttpActionResult GetCategoryTemplateBatch(string key, string categoryId = null, string searchString = "", int page = 0, int pageSize = 50)
        {
            var sessionContext = (ISessionContext)Request.Properties[ContextConst.SessionContext];
            SetCultureUsingCookie();
            try
            {
                string[] errorList = new string[0];
                if (categoryId == null) { Array.Resize(ref errorList, errorList.Length + 1); errorList[errorList.Length - 1] = "Required Query Parameter 'fields' is missing."; }

                if (errorList.Length != 0)
                {
                    return new CustomExceptionHandler("ISM_4000", errorList).response;
                }
                var recIds = categoryId.Split(',').ToList();
                recIds = recIds.Where(s => !string.IsNullOrWhiteSpace(s)).Distinct().ToList();
                if (recIds.Count == 0)
                {
                    return new CustomExceptionHandler("ISM_4000", new[] { "Query Parameter 'categoryIdList' must be non-empty" }).response;
                }

                string userId = key;
                //_Top_ for the top templates
                //_All_ for the all service request view
                using (var connection = new Connection(sessionContext))
                {
                    // Access settings
                    var migrationStatus = AccessController.IsNewSettingsExist(sessionContext, connection);
                    if (!migrationStatus)
                    {
                        return new CustomExceptionHandler("ISM_4000", new[] { "BO Bradalin_ServiceCatalog_Access is not found. Update your database" }).response;

                    }
                }
                var templateList = new List<object>();
                var isBatch = true;
                // isBatch is true when there are two or more distinct ids.
                if (recIds.Count < 2) { isBatch = false; }

                for (var i = 0; i < recIds.Count; i = i + 1)
                {

                    // Each id is HTML-encoded before use; plain ids such as "_All_" are unchanged
                    // by the encoding.
                    categoryId = HtmlHelper.EncodeHtml(recIds[i]);
                    // Check and handle null user
                    if (string.IsNullOrEmpty(userId))
                    {
                        userId = UserInfoController.RetrieveUserId(sessionContext);
                    }

                    List<String> userLocations = LocationController.GetLocationIdsByUserId(userId, false, sessionContext);

                    //Prepare categories
                    var userOrgId = OrganizationalUnitController.GetOrgUnitIdUserBelongsTo("RecId", userId, sessionContext);

                    if (string.IsNullOrEmpty(userOrgId))
                    {
                        userOrgId = null;
                    }

                    List<ServiceReqTemplateListItemWithCategories> response;
                    switch (categoryId)
                    {
                        case "_Top_":
                            if (isBatch)
                            {
                                return new CustomExceptionHandler("ISM_4000", new[] { "_Top_ is not supported with other categories" }).response;

                            }

                            var mostPopularResponse = GetServicesWithCategoriesAndFavorites(sessionContext, userOrgId, userId, userLocations, 20, "", "_Top_", null, false, false, 0, 50);
                            var responseAll = GetServicesWithCategoriesAndFavorites(sessionContext, userOrgId, userId, userLocations, 20, searchString, "_All_", null, false, false, 0, 50);

                            response = new List<ServiceReqTemplateListItemWithCategories>();
                            for (var j = 0; j < mostPopularResponse.Count; j++)
                                if (responseAll.Any(obj => obj.strName == mostPopularResponse[j].strName)) //If this service belongs to the current category
                                    response.Add(mostPopularResponse[j]);
                            break;

                        case "_All_":
                            if (isBatch)
                            {
                                return new CustomExceptionHandler("ISM_4000", new[] { "_All_ is not supported with other categories" }).response;
                            }
                            // Without page arguments, GetServicesWithCategoriesAndFavorites uses
                            // its defaults, page 0 and pageSize 50; the requested page is cut
                            // later from the merged list.
                            response = GetServicesWithCategoriesAndFavorites(sessionContext, userOrgId, userId, userLocations, 20, searchString, "_All_");
                            break;

                        default:
                            response = GetServicesWithCategoriesAndFavorites(sessionContext, userOrgId, userId, userLocations, 20, searchString, categoryId);
                            break;
                    }

                    for (var j = 0; j < response.Count; j++)
                    {
                        // The first occurrence wins: a template already added under an earlier
                        // category is not added again, matched by strName.
                        if (!templateList.Any(obj => ((ServiceReqTemplateListItemWithCategories)obj).strName == response[j].strName))
                        {
                            templateList.Add(response[j]);
                        }
                    }

                }


                // Page 0 means no paging. For example, page 3 with pageSize 20 skips 40 items and
                // takes 20, and a pageSize of 5 or 200 is replaced by 50.
                if (page != 0)
                {
                    if (pageSize < 10 || pageSize > 100) { pageSize = 50; }
                    int skipNumber = (page - 1) * pageSize;
                    //Get take number
                    templateList = templateList.Skip(skipNumber).Take(pageSize).ToList();
                }
                var queries = (KeyValuePair<string, string>[])Request.Properties["MS_QueryNameValuePairs"];
                var queries_list = queries.ToList();

                // ApplyQueries runs after the merge and the paging, so $skip and $top work on the
                // page that was already cut.
                return Ok(ApplyQueries(templateList, queries_list));
            }
            catch (Exception e)
            {
                return new CustomExceptionHandler("ISM_5000").response;
            }
        }

        /// <summary>
        /// Accepts multipart files and keeps each one in the in-memory token store for
        /// PostNewRequest, answering with {"tokens": [...], "errors": [...]}. Nothing is written to
        /// the database here.
        /// </summary>
        [HttpPost, Route("api/rest/Attachment/newSR")]
        public IHttpActionResult PostAttachment()
        {
            var sessionContext = (ISessionContext)Request.Properties[ContextConst.SessionContext];
            var attachmentConfig = ConfigServiceAPIExtensions.GetDLAttachmentsConfiguration(sessionContext.ApplicationID());
            var request = HttpContext.Current.Request;
            var hostName = request.UserHostAddress;
            var fileCount = request.Files.Count;
            var result = new Dictionary<string, List<string>>
            {
                {"tokens", new List<string>()},
                {"errors", new List<string>()}
            };

            // An empty files collection is answered with ISM_4000 and this message, and no tokens
            // are issued.
            if (fileCount == 0)
            {
                result["errors"].Add("Maximum request length exceeded.");
                return new CustomExceptionHandler("ISM_4000", new[] { "Maximum request length exceeded." }).response;
            }


            for (var i = 0; i < fileCount; i = i + 1)
            {
                var postedFile = request.Files[i];
                // Format "N" gives 32 hex digits without hyphens.
                var token = Guid.NewGuid().ToString("N");
                string error = string.Empty;
                // ContentLength is the length of the whole request, so the same check is repeated
                // for every file.
                if (request.ContentLength > Global.MaxAllowedContentLengthBytes)
                    error += "Maximum request length exceeded. ";
                // ValidateAttachment returning true here means the fresh token already exists;
                // that is treated as a collision and the stored entry is not overwritten.
                if (!ValidateAttachment(token))
                {
                    // Add file to memory
                    var attachmentData = new AttachmentMemory();
                    attachmentData.config = attachmentConfig;
                    attachmentData.hostName = hostName;
                    attachmentData.postedFile = postedFile;
                    result["tokens"].Add(token);
                    // StoreAttachment sets the 180-second expiry; its boolean result is not
                    // checked. hostName is kept for the later InsertAttachment call.
                    StoreAttachment(token, attachmentData);
                }
                else
                {
                    error += "Could not generate an unique token for this file. ";
                }
                // errors gets one entry per file, an empty string when nothing went wrong, while
                // tokens holds only the stored files.
                result["errors"].Add(error);
            }
            return Ok(result);
        }

        /// <summary>
        /// Fills in the subscription's layout table reference and layout data from the layout
        /// metadata named by strLayoutName, using that layout's default list view. It throws when
        /// the layout is unknown, and GetPackageData passes it as the callback of
        /// GetSubscriptionData.
        /// </summary>
        private static scServiceReqSubscription GetFormSubscriptionData(scServiceReqSubscription sub, ISessionContext context)
        {
            ILayoutMetaData layoutMeta = Meta.Readonly.Get<ILayoutMetaData>(sub.strLayoutName, context);
            if (layoutMeta == null)
            {
                throw new Exception(S._S("GetLayoutDataByName: Layout {0} is not found", sub.strLayoutName));
            }
            sub.strLayoutTableRef = layoutMeta.TableRef;
            //Get List View Definition
            var listViewMeta = WorkspaceDef.FindDefaultListView(layoutMeta);
            sub.LayoutData = WorkspaceDef.GetLayoutData(layoutMeta, listViewMeta);
            return sub;
        }
        /// <summary>
        /// Turns nested JSON into one level of keys: object members are joined with "_", and array
        /// items get "-index" appended. For example, {"a":{"b":1,"d":""},"c":[5]} becomes {"a_b":1,
        /// "c-0":5}, because nulls and empty strings held by objects are dropped. Dictionary.Add
        /// throws if two paths produce the same key.
        /// </summary>
        private static Dictionary<string, object> Flatten(JObject json)
        {
            Dictionary<string, object> flatData = new Dictionary<string, object>();

            void object_parser(string key, JObject node)
            {
                // Each node makes a round trip through JObject.FromObject and ToObject, so its
                // values arrive as JObject, JArray or plain CLR values, which the type-name checks
                // below depend on.
                foreach (var x in (Newtonsoft.Json.Linq.JObject.FromObject(node)).ToObject<Dictionary<string, object>>())
                {
                    string node_key = key + "_" + x.Key;
                    object node_val = x.Value;
                    if (node_val != null)
                    {
                        string type = node_val.GetType().Name;

                        if (type == "JArray")
                        {
                            array_parser(node_key, (JArray)node_val);
                        }
                        else if (type == "JObject")
                        {
                            object_parser(node_key, (JObject)node_val);
                        }
                        else if (type == "String") //Remove empty strings
                        {
                            if (!string.IsNullOrEmpty(node_val.ToString()))
                            {
                                flatData.Add(node_key, node_val);
                            }
                        }
                        else
                        {
                            flatData.Add(node_key, node_val);
                        }
                    }
                }
            }
            void array_parser(string key, JArray node)
            {
                int arr_key = 0;
                foreach (var i in node)
                {
                    // Array items stay JTokens, so scalar items arrive here typed "JValue" and are
                    // stored as tokens.
                    string type = i.GetType().Name;
                    string arr_key_index_name = key + "-" + arr_key;

                    if (type == "JArray")
                    {
                        array_parser(arr_key_index_name, (JArray)i);
                    }
                    else if (type == "JObject")
                    {
                        object_parser(arr_key_index_name, (JObject)i);
                    }
                    else if (type == "String") //Remove empty strings
                    {
                        if (!string.IsNullOrEmpty(i.ToString()))
                        {
                            flatData.Add(arr_key_index_name, i);
                        }
                    }
                    else
                    {
                        flatData.Add(arr_key_index_name, i);
                    }
                    arr_key++;
                }
            }
            foreach (var x in (JObject.FromObject(json)).ToObject<Dictionary<string, object>>())
            {
                string node_key = x.Key;
                object node_val = x.Value;

                if (node_val != null)
                {



                    string type = node_val.GetType().Name;

                    if (type == "JArray")
                    {
                        array_parser(node_key, (JArray)node_val);
                    }
                    else if (type == "JObject")
                    {
                        object_parser(node_key, (JObject)node_val);
                    }
                    else if (type == "String") //Remove empty strings
                    {
                        if (!string.IsNullOrEmpty(node_val.ToString()))
                        {
                            flatData.Add(node_key, node_val);
                        }
                    }
                    else
                    {
                        flatData.Add(node_key, node_val);
                    }

                }

            }
            return flatData;
        }

        /// <summary>
        /// Applies the supported query options found in the query pairs, in the order they appear.
        /// "?$skip=5&amp;$top=10" returns items 6 to 15, while "?$top=10&amp;$skip=5" returns items
        /// 6 to 10. $count replaces the list with a single {"Count": n}, so any option after it
        /// works on that one-item list. A repeated option throws in Dictionary.Add and a
        /// non-numeric value throws in Int32.Parse; the caller turns both into ISM_5000.
        /// </summary>
        private List<Object> ApplyQueries(List<Object> responseQueriable, List<KeyValuePair<string, string>> queries)
        {
            List<Object> count(List<Object> responseActual, string value)
            {
                return new List<object>() { new Dictionary<string, int> { { "Count", responseActual.Count } } };
            }

            List<Object> top(List<Object> responseActual, string value)
            {
                var responseModifed = new List<object>();
                return responseActual.Take(Int32.Parse(value)).ToList();
            }

            List<Object> skip(List<Object> responseActual, string value)
            {
                var responseModifed = new List<object>();
                return responseActual.Skip(Int32.Parse(value)).ToList();
            }

            List<Object> filter(List<Object> responseActual, string value)
            {
                var responseModifed = new List<object>();
                return responseActual.Skip(Int32.Parse(value)).ToList();
            }



            // Keys are matched exactly, including the leading $ and the letter case.
            List<string> supported_queries = new List<string> { "$count", "$top", "$skip", "$filter" };

            var supported_queries_found = new Dictionary<string, string>();
            var queryCount = queries.Count;
            var functionsToApply = new List<string>();
            for (var i = 0; i < queryCount; i = i + 1)
            {
                var key = queries[i].Key;
                var value = queries[i].Value;
                if (supported_queries.Contains(key))
                {
                    supported_queries_found.Add(key, value);
                    functionsToApply.Add(key);
                }

            }
            var query_mapping = new Dictionary<string, Func<List<Object>, string, List<Object>>>();
            query_mapping["$count"] = count;
            query_mapping["$top"] = top;
            query_mapping["$skip"] = skip;
            query_mapping["$filter"] = filter;



            for (var i = 0; i < functionsToApply.Count; i = i + 1)
            {
                var ftApply = functionsToApply[i];
                responseQueriable = query_mapping[ftApply](responseQueriable, supported_queries_found[ftApply]);
            }
            return responseQueriable;

        }
        /// <summary>
        /// Writes one stored file as an attachment of the given ServiceReq record once
        /// ValidateAttachmentType accepts its file name. On success, Message holds the string
        /// returned by InsertAttachment, which PostNewRequest passes on as the first element of
        /// each attachment pair. A rejected type or an AttachmentUserException gives IsUploaded
        /// false, and other exceptions propagate to the caller.
        /// </summary>
        private static UploadResult UploadAttachment(AttachmentMemory attachment, SessionContext sessionContext, string objectId)
        {
            var postedFile = attachment.postedFile;
            var attachmentConfig = attachment.config;
            var hostName = attachment.hostName;
            var bo = "ServiceReq#";
            string response;
            UploadResult result;
            if (AttachmentsController.ValidateAttachmentType(postedFile.FileName, sessionContext))
            {
                try
                {
                    response = AttachmentsController.InsertAttachment(new AttachmentEntity
                    {
                        ContentLength = postedFile.ContentLength,
                        Name = postedFile.FileName,
                        ContentType = postedFile.ContentType,
                        SaveDirectory = string.Empty,
                        SaveType = string.Empty,
                        SessionContext = sessionContext
                    }, attachmentConfig, new global::DataLayer.ExecuteAction(), postedFile.FileName, hostName, postedFile.InputStream, objectId, bo);
                    result = new UploadResult
                    {
                        FileName = postedFile.FileName,
                        IsUploaded = true,
                        Message = response
                    };
                }
                catch (AttachmentUserException ex)
                {
                    result = new UploadResult
                    {
                        FileName = postedFile.FileName,
                        IsUploaded = false,
                        Message = "Upload Failed, " + ex.Message
                    };
                }
            }

            else
            {
                return new UploadResult
                {
                    FileName = postedFile.FileName,
                    IsUploaded = false,
                    Message = "Upload Failed: Invalid Type"
                };
            }
            return result;
        }
        /// <summary>
        /// Walks a price expression tree recursively through Left and Right and renames serializer
        /// keys: Code becomes _code and, when a Code exists, Value becomes _value and $type becomes
        /// __type. When a node's Value is itself an object, the renaming applies inside it, so
        /// {"Value":{"$type":"X","Code":"c","Value":3}} becomes
        /// {"Value":{"__type":"X","_code":"c","_value":3}}. The node is changed in place and
        /// returned, and null returns null.
        /// </summary>
        public static JToken FormatPriceExpression(JToken node)
        {
            if (node == null)
            {
                return null;
            }
            // A node without Value only has its children processed.
            if (node["Value"] != null)
            {
                bool skipValue = false;
                var subnode = node;
                if (subnode.GetType().Name.ToString() == "JObject" && subnode["Value"].GetType().Name.ToString() != "JValue")
                {
                    subnode = subnode["Value"];
                }
                if (subnode["Code"] != null)
                {
                    var newProp = new JProperty("_code", subnode["Code"]);
                    subnode["Code"].Parent.Replace(newProp);
                }
                else
                {
                    // Without a Code, Value and $type keep their names.
                    skipValue = true;
                }

                if (subnode["Value"] != null && !skipValue)
                {
                    var newProp = new JProperty("_value", subnode["Value"]);
                    subnode["Value"].Parent.Replace(newProp);
                }
                if (subnode["$type"] != null && !skipValue)
                {
                    var newProp = new JProperty("__type", subnode["$type"]);
                    subnode["$type"].Parent.Replace(newProp);
                }
            }

            // Replace keeps each renamed property in its original position, and the children are
            // handled after their parent.
            node["Left"] = FormatPriceExpression(node["Left"]);
            node["Right"] = FormatPriceExpression(node["Right"]);

            return node;
        }

        /// <summary>
        /// Splits an expression into number, operator and variable tokens. Backslash, double quote,
        /// space and $ are ignored wherever they appear, and each of + - * / ( ) closes the current
        /// token. It returns null for empty input, or when any token is neither an operator, a
        /// number, nor the Value of an entry in variables. For example, $("a")*2 gives "(", "a",
        /// ")", "*", "2".
        /// </summary>
        public static List<ExpressionToken> ParseExpression(string expression, dynamic variables)
        {
            double num;
            int len = expression.Length;
            if (len == 0) { return null; }
            var quotes = new List<string> { "\\", "\"", " ", "$" };
            var operators = new List<string> { "+", "-", "*", "/", "(", ")" };
            // The order of the checks matters: text that parses as a double is typed number even
            // if a variable has the same name.
            string DetermineType(string tokenValue)
            {
                if (tokenValue == string.Empty)
                {
                    return "empty";
                }
                if (operators.Contains(tokenValue))
                {
                    return "operator";
                }
                if (double.TryParse(tokenValue, out num))
                {
                    return "number";
                }
                // variables is the FieldRefs JSON array, and each entry's Value is compared with
                // the token text.
                for (var j = 0; j < variables.Count; j = j + 1)
                {
                    if (variables[j].Value == tokenValue)
                        return "variable";
                }
                return "unknown";
            }

            var tokens = new List<ExpressionToken>();
            var substring = string.Empty;

            string character;
            ExpressionToken subToken;
            for (var i = 0; i < len; i = i + 1)
            {
                character = expression[i].ToString();
                if (!quotes.Contains(character))
                {
                    if (operators.Contains(character))
                    {

                        // When the text gathered before an operator is empty, as after another
                        // operator or at a leading parenthesis, no token is added for it.
                        String preOperator = DetermineType(substring); // predecessor operator
                        if (preOperator == "unknown")
                        {
                            return null;
                        }
                        subToken = new ExpressionToken();
                        if (preOperator != "empty")
                        {
                            subToken.token = substring;
                            subToken.type = preOperator;
                            tokens.Add(subToken);
                        }


                        subToken = new ExpressionToken();
                        subToken.token = character;
                        subToken.type = "operator";
                        tokens.Add(subToken);
                        substring = string.Empty;
                    }
                    else
                    {
                        substring += character;
                    }
                }
            }
            ExpressionToken lastToken = new ExpressionToken();

            // Text left after the last operator becomes the final token, checked in the same way.
            if (substring != string.Empty)
            {
                if (DetermineType(substring) == "unknown")
                {
                    return null; // return on invalid token
                }
                lastToken = new ExpressionToken();
                lastToken.token = substring;
                lastToken.type = DetermineType(substring);
                tokens.Add(lastToken);
            }
            return tokens;
        }


        /// <summary>
        /// Evaluates infix tokens with an operand stack and an operator stack. * and / bind tighter
        /// than + and -, operators of the same level run left to right, and parentheses group. For
        /// example, 8-3-2: the second "-" finds "-" on the stack and applies it to give 5, then the
        /// end applies 5-2, giving 3. Division by zero throws, and an unbalanced sequence makes Pop
        /// or Peek throw.
        /// </summary>
        public static double EvaluateExpression(List<ExpressionLinkedToken> tokens)
        {
            // hasPrecedence(op1, op2) tells whether op2, on top of the stack, should be applied
            // before op1 is pushed. That is never so for a parenthesis, and not when op1 is * or /
            // and op2 is + or -; in every other case it is.
            bool hasPrecedence(string operator1, string operator2)
            {
                if (operator2 == "(" || operator2 == ")")
                    return false;
                if ((operator1 == "*" || operator1 == "/") && (operator2 == "+" || operator2 == "-"))
                    return false;
                return true;
            }
            // Function to apply an operator to two operands
            double applyOp(string op, double ar, double ad)
            {
                // ar is the right operand, popped first, and ad the left one. For 10-4, 4 is
                // popped as ar and 10 as ad, giving 6; an unknown operator yields 0.
                switch (op)
                {
                    case "+":
                        return ad + ar;
                    case "-":
                        return ad - ar;
                    case "*":
                        return ad * ar;
                    case "/":
                        if (ar == 0)
                            throw new Exception(S._S("Error evaluating expression (Division by zero)."));
                        return ad / ar;
                }
                return 0;
            }
            Stack<double> operands = new Stack<double>();
            Stack<string> operators = new Stack<string>();
            for (int i = 0; i < tokens.Count; i++)
            {
                if (tokens[i].type == "number")// Current token is a number
                {
                    operands.Push(tokens[i].valueToken);
                    continue;
                }
                else if (tokens[i].type == "operator")
                {
                    if (tokens[i].operatorToken == "(")
                    {
                        operators.Push(tokens[i].operatorToken);
                    }
                    else if (tokens[i].operatorToken == ")")
                    {
                        // On ")", operators are applied until "(" is on top, and then the "(" is
                        // discarded.
                        while (operators.Peek() != "(")
                        {
                            double val = applyOp(operators.Pop(), operands.Pop(), operands.Pop());
                            operands.Push(val);
                        }
                        operators.Pop();
                    }
                    else if (tokens[i].operatorToken == "+" || tokens[i].operatorToken == "-" || tokens[i].operatorToken == "*" || tokens[i].operatorToken == "/")
                    {
                        while (operators.Count > 0 && hasPrecedence(tokens[i].operatorToken, operators.Peek()))
                        {
                            double val = applyOp(operators.Pop(), operands.Pop(), operands.Pop());
                            operands.Push(val);
                        }
                        operators.Push(tokens[i].operatorToken);
                    }
                }
            }
            // The remaining operators are applied from the top of the stack down.
            while (operators.Count > 0)
            {
                double val = applyOp(operators.Pop(), operands.Pop(), operands.Pop());
                operands.Push(val);
            }
            // For a well-formed expression exactly one operand is left, and it is the result.
            return operands.Pop();
        }

        /// <summary>
        /// The JSON body of the create, update, cart and draft calls. Fields that are absent from
        /// the body keep their defaults: strCustomerLocation "", formName "ServiceReqHeader.New",
        /// and an empty enhancedListData.
        /// </summary>
        public class SubmitRequestModel
        {
            public string strCustomerLocation = "";
            public string subscriptionId;
            public string serviceReqDraftId;
            public string formName = "ServiceReqHeader.New";
            /// <summary>
            /// After deserialization the values may be DateTime objects; the submit actions replace
            /// these with strings that carry an explicit offset.
            /// </summary>
            public Dictionary<string, object> parameters;
            public List<String[]> attachmentsToDelete;
            public List<String[]> attachmentsToUpload;
            public List<string> draftIds;
            public string strUserId;
            public string strOrgUnit;
            /// <summary>
            /// PostRequest also evaluates workflow triggers against these values, looking them up
            /// by field name.
            /// </summary>
            public Dictionary<string, object> serviceReqData;
            public List<ListSubmitModel> enhancedListData = new List<ListSubmitModel>();
            public bool delayedFulfill;
            public bool saveReqState;
            /// <summary>
            /// The client's offset in minutes; it is negated to build the shift, so -120 means
            /// +02:00.
            /// </summary>
            public int localOffset;
            /// <summary>
            /// Tokens returned by PostAttachment, resolved against the in-memory store during
            /// PostNewRequest.
            /// </summary>
            public List<string> attachmentTokens;
            /// <summary>
            /// Controls whether enhancedListData is saved after a successful submission.
            /// </summary>
            public bool enhancedList;
        }

        /// <summary>
        /// One enhanced list parameter selection; when listParameterSelectAll is set,
        /// PostNewRequest sends an empty value list.
        /// </summary>
        public class ListSubmitModel
        {
            public string listParameterRecId = "";
            public List<string> listParametervalues = new List<string> { };
            public bool listParameterSelectAll;

        }
        /// <summary>
        /// The body of validation list queries over both GET and POST; enhancedLimit switches the
        /// row limit from 200 to LIST_MAX.
        /// </summary>
        public class ValidationListModel
        {
            public string strValidationRecId;
            public string strValidationName;
            public string query;
            public string strCustomerLocation;
            public ValidationListConfig parameterConfig;
            public List<ValidationListConstraint> constraintParams;
            public List<string> values;
            public bool enhancedLimit;
        }

        /// <summary>
        /// Describes a list parameter selection for a request and subscription, with batch and
        /// batchPage for paged processing.
        /// </summary>
        public class SelectModel
        {
            public string recId;
            public string uid;
            public string location;
            public string subscriptionId;
            public string parameterId;
            public List<string> values = new List<string> { };
            public bool selectAll;
            public bool batch;
            public int batchPage;
        }

        /// <summary>
        /// When writing, $type gets the type's ToString(), its full name, and no assembly. When
        /// reading, a $type name resolves only if its simple Name matches one of KnownTypes;
        /// otherwise BindToType returns null.
        /// </summary>
        public class KnownTypesBinder : SerializationBinder
        {
            public IList<Type> KnownTypes { get; set; }

            public override Type BindToType(string assemblyName, string typeName)
            {
                return KnownTypes.SingleOrDefault(t => t.Name == typeName);
            }

            public override void BindToName(Type serializedType, out string assemblyName, out string typeName)
            {
                assemblyName = null;
                typeName = serializedType.ToString();
            }
        }

        /// <summary>
        /// The container is built once, by the static initializer, and shared by every controller
        /// instance; each instance resolves its own IROActionHelper and IApiTelemetry from it.
        /// </summary>
        public static IContainer container = IoCBuilder.GetContainer();
        private LogAccess _logger = new LogAccess();
        public IROActionHelper roActionHelper = container.Resolve<IROActionHelper>();
        public IApiTelemetry apiTelemetry = container.Resolve<IApiTelemetry>();

        /// <summary>
        /// The row limit of validation list queries when enhancedLimit is set; other queries use
        /// 200. It is a mutable static, so a change applies to the whole process.
        /// </summary>
        public static int LIST_MAX = 5000;

        /// <summary>
        /// A file held between PostAttachment and PostNewRequest: the attachments configuration at
        /// upload time, the client's host address and the posted file itself.
        /// </summary>
        public class AttachmentMemory
        {
            public AttachmentsConfiguration config { get; set; }
            public string hostName { get; set; }
            public HttpPostedFile postedFile { get; set; }
        }


        /// <summary>
        /// A process-wide store of uploaded files keyed by token, with an expiry time per token.
        /// The first access to AppCache creates the dictionary and a one-second timer whose Tick
        /// removes expired entries. The controller helpers lock on the dictionary returned by
        /// AppCache, the same object Tick locks on, so the sweep does not overlap with reads or
        /// writes.
        /// </summary>
        public static class Services
        {
            /// <summary>
            /// The timer interval, in milliseconds.
            /// </summary>
            static int interval = 1000;

            static object cacheLock = new object();

            static Dictionary<string, AttachmentMemory> cache;

            static Dictionary<string, DateTime> cacheExpiration;

            public static List<object> test;



            /// <summary>
            /// Records the expiry as now plus lifeTime seconds, on the local clock, replacing any
            /// earlier expiry for the token. StoreAttachment calls this before adding the file, so
            /// each stored token has an expiry when Tick checks it.
            /// </summary>
            public static void cacheExpiry(string token, int lifeTime)
            {
                if (cacheExpiration == null)
                {
                    cacheExpiration = new Dictionary<string, DateTime>();
                }
                cacheExpiration[token] = DateTime.Now;
                TimeSpan t = new TimeSpan(0, 0, 0, lifeTime);
                cacheExpiration[token] = cacheExpiration[token].Add(t); // increase time to time of expiry
            }

            static System.Timers.Timer timer;

            /// <summary>
            /// Runs on a timer thread at each interval and walks a snapshot of the keys, so entries
            /// can be removed during the loop. For example, a token stored at 10:00:00 with a
            /// 180-second lifetime is dropped by the first tick at or after 10:03:00.
            /// </summary>
            private static void Tick(object sender, EventArgs e)
            {
                lock (cache)
                {
                    foreach (string i in cache.Keys.ToList())
                    {
                        if (cacheExpiration[i] <= DateTime.Now)
                        {

                            if (cache.ContainsKey(i))
                            {
                                cache.Remove(i);
                            }
                            if (cacheExpiration.ContainsKey(i))
                            {
                                cacheExpiration.Remove(i);
                            }
                        }
                    }
                }
            }

            public static Dictionary<string, AttachmentMemory> AppCache
            {
                get
                {
                    // Creation is guarded by cacheLock, so concurrent first calls share one
                    // dictionary and one timer.
                    lock (cacheLock)
                    {
                        // Initialise the cache if the current node has no attachments.
                        if (cache == null)
                        {
                            cache = new Dictionary<string, AttachmentMemory>();
                            if (timer == null)
                            {
                                timer = new System.Timers.Timer();
                                timer.Interval = interval;
                                timer.Elapsed += Tick;
                                timer.Enabled = true;
                                timer.Start();
                            }
                            test = new List<object>();

                        }
                        return cache;
                    }
                }
            }


        }

        /// <summary>
        /// Output of ParseExpression: token is the raw text and type is "number", "operator" or
        /// "variable".
        /// </summary>
        public class ExpressionToken
        {
            public string token;
            public string type;
        }

        /// <summary>
        /// Input to EvaluateExpression: numbers, including resolved variables, carry valueToken,
        /// and operators carry operatorToken.
        /// </summary>
        public class ExpressionLinkedToken
        {
            public string operatorToken;
            public double valueToken;
            public string type;
        }
        /// <summary>
        /// A workflow with its RecId, which keys the evaluation result and the event row, and its
        /// parsed trigger.
        /// </summary>
        public class WorkFlowItem
        {
            public string name;
            public string RecId;
            public Trigger trigger;

        }
        // Rule structure to be evaluated
        public class TriggerRule
        {
            public String field;
            /// <summary>
            /// One of the operator names handled by evalTriggerRule, such as "Equal to"; any other
            /// name makes the rule false.
            /// </summary>
            public String op;
            public String value;
        }
        // Collection of rules and method of evaluation.
        public class Trigger
        {
            public List<TriggerRule> rules;
            /// <summary>
            /// "AND" or "OR"; parseTrigger defaults to "AND".
            /// </summary>
            public string logic;
        }
        /// <summary>
        /// Reads trigger XML under BPETrigger/blockProperties. The child named "logical" sets the
        /// combining logic from its "cond" value, and the child named "trigger" gives one rule per
        /// group from its field, operator and value entries. For example, a group with field
        /// "Status", operator "Equal to" and value "Open" becomes a TriggerRule holding those
        /// strings. Groups of the logical block also add rules; these carry no field or operator
        /// and are skipped by evalTrigger.
        /// </summary>
        public static Trigger parseTrigger(String strXML)
        {
            var rules = new List<TriggerRule> { };
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(strXML);
            XmlElement root = doc["BPETrigger"];
            XmlElement properties = root?["blockProperties"];

            String logic = "AND";
            foreach (XmlNode child in properties.ChildNodes)
            {
                if (child["name"].InnerText == "logical") // Get logic operation
                {
                    foreach (XmlNode grandChild in child["groups"].ChildNodes)
                    {
                        var rule = new TriggerRule { };
                        foreach (XmlNode property in grandChild.ChildNodes)
                        {
                            var childName = property["name"].InnerText;
                            var childData = property["value"].InnerText;
                            if (childName == "cond")
                            {
                                logic = childData;
                            }
                        }
                        rules.Add(rule);
                    }
                }
                if (child["name"].InnerText == "trigger") // Get All rules
                {
                    foreach (XmlNode grandChild in child["groups"].ChildNodes)
                    {
                        var rule = new TriggerRule { };
                        foreach (XmlNode property in grandChild.ChildNodes)
                        {
                            var childName = property["name"].InnerText;
                            var childData = property["value"].InnerText;
                            if (childName == "field")
                            {
                                rule.field = childData;
                            }
                            if (childName == "operator")
                            {
                                rule.op = childData;
                            }

                            if (childName == "value")
                            {
                                rule.value = childData;
                            }
                        }
                        rules.Add(rule);
                    }
                }
            }

            return new Trigger { rules = rules, logic = logic };
        }


        /// <summary>
        /// Combines rule results with AND or OR and stops at the first rule that settles the
        /// outcome. A rule without op or field, or one naming a field absent from serviceReqData,
        /// is skipped, and data values are compared as their ToString() text. Under AND, the rules
        /// true then false return false at the second; under OR, false then true return true at the
        /// second. Any other logic yields false, and under AND a non-empty list whose rules are all
        /// skipped yields true.
        /// </summary>
        public static bool evalTrigger(Trigger trigger, Dictionary<string, object> serviceReqData)
        {
            var rules = trigger.rules;
            var logic = trigger.logic;
            var final = false;
            // true -> AND, false -> OR
            if (logic == "AND") // if default to end up being AND
                final = true;
            if (rules.Count == 0) // no rules = no trigger
                final = false;
            foreach (TriggerRule rule in rules) // start evaluation.
            {
                if (rule.op != null && rule.field != null)
                {
                    if (serviceReqData.ContainsKey(rule.field))
                    {
                        var evalResult = evalTriggerRule(rule.op, serviceReqData[rule.field].ToString(), rule.value); // Get the operator, data to be evaluated and the criteria
                        if (logic == "AND")
                        {
                            final &= evalResult;
                            if (final == false)
                            {
                                return false;
                            }
                        }
                        if (logic == "OR")
                        {
                            final |= evalResult;
                            if (final == true)
                            {
                                return true;
                            }
                        }
                    }
                }

            }
            return final;
        }

        /// <summary>
        /// Compares the data text val1 with the rule value val2 by the named operator,
        /// case-sensitively. "Is Empty" and "Is not empty" ignore val2, and an unknown operator
        /// name returns false.
        /// </summary>
        public static bool evalTriggerRule(string op, string val1, string val2)
        {
            switch (op)
            {
                case "Equal to":
                    if (val1 == val2) return true;
                    break;
                case "Not equal to":
                    if (val1 != val2) return true;
                    break;
                case "Begins with":
                    if (val1.StartsWith(val2)) return true;
                    break;
                case "Contains":
                    if (val1.Contains(val2)) return true;
                    break;
                case "Does not contain":
                    if (!val1.Contains(val2)) return true;
                    break;
                case "Is Empty":
                    if (val1.IsNullOrEmpty()) return true;
                    break;
                case "Is not empty":
                    if (!val1.IsNullOrEmpty()) return true;
                    break;
                default:
                    return false;
            }
            return false;
        }
        /// <summary>
        /// The per-item form of the conversion in PostRequest's ValidationList branch. A value
        /// whose type namespace does not start with "System" becomes a JObject where possible;
        /// other values, and failed conversions, come back unchanged, and null stays null.
        /// </summary>
        public static object parseValidationItem(object item)
        {
            if (item != null)
            {
                if (item.GetType().FullName.Split(new[] { '.' })[0] != "System")
                {
                    try
                    {
                        return Newtonsoft.Json.Linq.JObject.FromObject(item);
                    }
                    catch (Exception e)
                    {
                        return item;
                    }
                }
                return item;
            }
            return null;
        }

        /// <summary>
        /// Fetches templates for the user's org unit, record id and locations through
        /// GetCategoryTemplates. When favorites are enabled, it flags the user's favorites and
        /// sorts popular items first, then favorites. With includeFavorite, or a category
        /// containing "_Favorites_", favorites missing from the first result are fetched by RecId
        /// and appended. When favorites are off, the list is only sorted by popularity.
        /// </summary>
        private static List<ServiceReqTemplateListItemWithCategories> GetServicesWithCategoriesAndFavorites(ISessionContext sessionContext, string orgUnitId, string userRecId,
            List<string> userLocations, int top = 20, string searchText = "", string category = null, SearchFilterCriteria.BusinessObjectFilterCriteria filter = null, bool applyDefaultFilter = false, bool includeFavorite = false, int page = 0, int pageSize = 50)
        {
            if (category.IsNotNullOrEmpty() && category.Contains("_Favorites_"))
            {
                includeFavorite = true;
            }

            if (FavoritesHelper.IsFavoritesEnabled(sessionContext))
            {
                var favorites = FavoritesHelper.GetCurrentUserFavorites(sessionContext, FavoritesHelper.ServiceRequestFavoriteType);
                var isAll = string.IsNullOrWhiteSpace(category) && ServiceCatalogHelper.IsAllOrEmptyCategoryFilter(filter);
                var ftRestCat = ServiceCatalogHelper.GetSearchFilter(filter);

                // When everything is requested with favorites included and no default filter, the
                // category query is skipped and the list is built from favorites alone.
                var items = (!applyDefaultFilter && isAll && includeFavorite)
                    ? new List<ServiceReqTemplateListItemWithCategories>()
                    : SaaS.WebUI.RestAPI.Helpers.ServiceCatalogHelper.GetCategoryTemplates(sessionContext, top, orgUnitId,
                        userRecId, userLocations, null, filter, applyDefaultFilter, searchText, category, null, null, true, page, pageSize).ToList();

                var missingFavorites = new List<string>(favorites);

                if (includeFavorite)
                {
                    foreach (var itemId in favorites)
                    {
                        if (items.Any(d => d.strRecId == itemId))
                        {
                            missingFavorites.Remove(itemId);
                        }
                    }

                    if (missingFavorites.Count > 0)
                    {
                        // Example: with favorites ["f1","f2","f3"] and f2 already present, the
                        // extra query filters RecId by "f1,f3". It uses the filter returned by
                        // GetSearchFilter, no category and no default filter.
                        var moreItems = SaaS.WebUI.RestAPI.Helpers.ServiceCatalogHelper.GetCategoryTemplates(sessionContext,
                                top, orgUnitId, userRecId, userLocations, null, ftRestCat, false, searchText, null,
                                new SearchCondition
                                {
                                    Condition = "()",
                                    ConditionType = SearchConditionType.Filter,
                                    FieldName = "RecId",
                                    FieldValue = string.Join(",", missingFavorites)
                                }, null, true, page, pageSize)
                            .ToList();
                        if (moreItems != null)
                        {
                            items.AddRange(moreItems);
                        }
                    }
                }

                foreach (var item in items)
                {
                    if (favorites.Contains(item.strRecId))
                    {
                        item.Favorite = true;
                    }
                }

                // OrderByDescending is a stable sort, so items with equal IsPopular and Favorite
                // flags keep the order the query returned.
                items = items.OrderByDescending(e => e.IsPopular).ThenByDescending(e => e.Favorite).ToList();
                return items;
            }
            else
            {
                return SaaS.WebUI.RestAPI.Helpers.ServiceCatalogHelper.GetCategoryTemplates(sessionContext, top, orgUnitId, userRecId, userLocations, null, filter, applyDefaultFilter, searchText, category, null, null, true, page, pageSize).OrderByDescending(e => e.IsPopular).ToList();
            }
        }

        /// <summary>
        /// Returns the cached object, or null when there is no entry.
        /// </summary>
        public static object GetCache(string key)
        {
            var cache = MemoryCache.Default;
            return cache.Get(key);
        }

        /// <summary>
        /// Keeps the value for 30 seconds from now, on an absolute expiry that is not sliding.
        /// MemoryCache.Add leaves an existing entry in place and returns false, so an entry is
        /// never refreshed before it expires.
        /// </summary>
        public static bool AddCache(string key, object value)
        {
            var cache = MemoryCache.Default;
            var cacheItemPolicy = new CacheItemPolicy();
            cacheItemPolicy.AbsoluteExpiration = DateTimeOffset.UtcNow.AddSeconds(30);
            return cache.Add(key, value, cacheItemPolicy);
        }

        /// <summary>
        /// Removing a key that is not present is a no-op.
        /// </summary>
        public static void DeleteCache(string key)
        {
            var cache = MemoryCache.Default;
            if (cache.Contains(key))
            {
                cache.Remove(key);
            }
        }

        public static bool CheckCache(string key)
        {
            var cache = MemoryCache.Default;
            return cache.Contains(key);
        }
        /// <summary>
        /// Sets a 180-second expiry and adds the file, returning false when the add fails, for
        /// instance when the token already exists.
        /// </summary>
        public bool StoreAttachment(string token, AttachmentMemory attachmentMemory)
        {
            try
            {
                lock (Services.AppCache)
                {
                    Services.cacheExpiry(token, 180);
                    Services.AppCache.Add(token, attachmentMemory);
                }
                return true;

            }
            catch (Exception ex)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the stored AttachmentMemory, or null when the token is unknown. The entry stays
        /// until DeleteAttachment or expiry, so a token can be read more than once.
        /// </summary>
        public object ReadAttachment(string token)
        {
            try
            {
                lock (Services.AppCache)
                {
                    if (Services.AppCache.ContainsKey(token))
                    {
                        return Services.AppCache[token];
                    }
                    else
                    {
                        return null;
                    }
                }
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        /// <summary>
        /// Removes the token's file; unknown tokens and errors are ignored.
        /// </summary>
        public void DeleteAttachment(string token)
        {
            try
            {
                lock (Services.AppCache)
                {
                    if (Services.AppCache.ContainsKey(token))
                    {
                        Services.AppCache.Remove(token);
                    }
                }
            }
            catch (Exception e)
            {
            }
        }

        /// <summary>
        /// True if the token currently has a stored file; it is used both to reject unknown tokens
        /// and to detect token collisions.
        /// </summary>
        public bool ValidateAttachment(string token)
        {
            lock (Services.AppCache)
            {
                return Services.AppCache.ContainsKey(token);
            }
        }

        /// <summary>
        /// When the request carries the culture cookie with a non-blank value, that language is set
        /// on the session context; the cast requires the concrete SessionContext.
        /// </summary>
        private void SetCultureUsingCookie()
        {
            var sessionContext = (ISessionContext)Request.Properties[ContextConst.SessionContext];
            var cultureCookie = Request.Headers.GetCookies(ContextConst.CultureCookie).FirstOrDefault();

            if (cultureCookie != null)
            {
                var cultureCode = cultureCookie[ContextConst.CultureCookie]?.Value;
                if (!string.IsNullOrWhiteSpace(cultureCode) && !string.IsNullOrWhiteSpace(cultureCode))
                {
                    ((SessionContext)sessionContext).SetLanguage(cultureCode);
                }
            }
        }
    }
}
