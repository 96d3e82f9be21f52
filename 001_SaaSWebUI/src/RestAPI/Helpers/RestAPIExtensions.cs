/*
 * Extension helpers that translate form-definition metadata into REST API models and move
 * validation and prompt data between internal and API shapes. A form control maps to a
 * FormMetaDataControl from its field metadata (type, length, scale, link targets), while flex
 * lists are expanded through MapFlexControlDetails. Required and validated rules map to their own
 * models. A SaveAndActionResponse becomes a FormValidationResponse, with one message per field and
 * error kind, and prompt field types converted by ConvertISMFieldTypeToStandard;
 * ConvertStandardTypeToISM reverses those names. The remaining members are small checks on data
 * source names, payloads, values and webhook URLs, plus a reflection-based dictionary-to-object
 * conversion.
 */
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using DataLayer;
using SaaS.WebUI.RestAPI.Model;
using SaaS.Shared;
using FieldType = MetaDataDefinition.Revisions.R1.FieldType;


namespace SaaS.WebUI.RestAPI.Helpers
{
    public static class RestAPIExtensions
    {
        /// <summary>
        /// This method checks if bo is mobileDataSource
        /// </summary>
        /// <param name="datasource"></param>
        /// <param name="key"></param>
        /// <param name="tenantId"></param>
        /// <returns></returns>
        public static string CheckIsMobileDatasource(this string datasource, string key, string tenantId)
        {
            // The data source name is lower-cased before comparing. The result is the encrypted
            // key, not a flag: it is returned only for the mobile registration source with a
            // non-empty key, and null otherwise.
            if (!string.IsNullOrEmpty(datasource) && !string.IsNullOrEmpty(key) && datasource.ToLower() == "dallelix_mobiledeviceregistration")
                return new CentralConfigHelper().EncryptData(key, tenantId);
            else
                return null;
        }

        /// <summary>
        /// This method checks if bo is NotificationDataSource
        /// </summary>
        /// <param name="datasource"></param>
        /// <returns></returns>
        public static bool CheckIsNotificationDataSource(this string datasource)
        {

            // Lower-cases the name before comparing, so any casing of the notification data source
            // name matches.
            return !string.IsNullOrEmpty(datasource) && datasource.ToLower() == "dallelix_pushnotificationcorner";


        }
        /// <summary>
        /// This Method Converts the ExpressionMetaData  of RequiedTule Type FormDefinition MetaData into RequiredRuleModel defined in the RestApi Service
        /// for the respective fields
        /// </summary>
        /// <param name="expressionMeta"></param>
        /// <param name="key"></param>
        /// <returns></returns>
        public static BusinessObjectRequiredRule MapFormDefToRequiredRule(this ExpressionMetaData expressionMeta, string key)
        {
            //Model to store BusinessObject RuleData

            BusinessObjectRequiredRule rule = new BusinessObjectRequiredRule
            {
                FieldName = key,
                FieldRef = expressionMeta?.FieldRefs
            };
            // A null expressionMeta still yields a rule, with FieldRef left null.
            return rule;
        }
        /// <summary>
        /// This Method Converts the FormControlMetaData of Formcontrol Type FormDefinition MetaData into FormControlMetaData model defined in the RestApi Service
        /// for the respective fields
        /// </summary>
        /// <param name="formControl"></param>
        /// <param name="FieldMeta"></param>
        /// <param name="key"></param>
        /// <returns></returns>
        public static FormMetaDataControl MapFormDefToFormControl(this  FormControlMetaData formControl, IReadOnlyDictionary<string, IFieldMetaData> FieldMeta, string key)
        {
            FormMetaDataControl formDataControl = null;

            // A dotted key keeps only its last segment for the metadata lookup and as FieldName;
            // "Group.Owner" becomes "Owner", and "A.B.C" becomes "C".
            if (key.Contains('.'))
            {
                string[] splitKeys = key.Split('.');
                key = splitKeys[splitKeys.Length - 1];
            }

            // Keys found in the field metadata are mapped from that metadata. Other keys are
            // handled only for flex upload and flex list controls, and any other category returns
            // null.
            if (FieldMeta.ContainsKey(key))
            {
                formDataControl = new FormMetaDataControl
                {
                    FieldName =key
                };

                var field = FieldMeta[key];

                formDataControl.Label = field.DisplayName;
                if (field.FieldType == FieldType.Normal)
                {
                    // The data type name is compared lower-cased: Int1 becomes "bool", Number
                    // becomes "Number", UnicodeText becomes "Text" and UnicodeTextMax becomes
                    // "TextMax". Any other data type passes through as its own name.
                    switch (field.DataType.ToString()?.ToLower())
                    {
                        case "int1":
                            formDataControl.Type = "bool";
                            break;
                        case "number":
                            formDataControl.Type = "Number";
                            break;
                        case "unicodetext":
                            formDataControl.Type = "Text";
                            break;
                        case "unicodetextmax":
                            formDataControl.Type = "TextMax";
                            break;
                        default:
                            formDataControl.Type = field.DataType.ToString();
                            break;

                    }

                    // Length and scale are filled only for normal fields; other field types leave
                    // them at their defaults.
                    formDataControl.Length = field.Length;
                    formDataControl.scale = field.Scale;
                }
                else
                {
                    // Non-normal fields report their field type name, such as "RelatedLink", as
                    // Type.
                    formDataControl.Type = field.FieldType.ToString();
                }

                // For related links, the referenced table comes from the field's link (null when
                // there is no link), and the display field is filled only when the control is a
                // link field control.
                if (field.FieldType == FieldType.RelatedLink)
                {
                    if (formControl is FormLinkFieldControlMetaData linkControl)
                        formDataControl.ReferenceBODisplayField = linkControl.FieldRef;

                    formDataControl.ReferenceBO = field.Link?.LinkTableRef;
                }
            }
            else
            {
                switch (formControl.Category)
                {

                    case FormControlCategory.FlexUploadList:
                        formDataControl = new FormMetaDataControl
                        {
                            FieldName = formControl.Name
                        };
                        // The category decides which concrete metadata type the control is read as
                        // before its label is taken.
                        FormFlexUploadListControlMetaData flexUploadControlMetaData = formControl as FormFlexUploadListControlMetaData;
                        formDataControl.Label = flexUploadControlMetaData.Label;
                        formDataControl.Type = "Flex Upload Control";
                        break;
                    case FormControlCategory.FlexList:
                        formDataControl = new FormMetaDataControl
                        {
                            FieldName = formControl.Name
                        };
                        FormFlexListControlControlMetaData flexMetaControl = formControl as FormFlexListControlControlMetaData;
                        formDataControl.Label = flexMetaControl.Label;
                        formDataControl.Type = "Flex Control";
                        // Flex lists also carry their permissions, relationship and per-object
                        // templates.
                        formDataControl.FlexControl = MapFlexControlDetails(flexMetaControl);
                        break;
                }

            }
            return formDataControl;
        }

        /// <summary>
        /// Map /RestAPI FlexControlDetails from FormFlexListControlControlMetaData  FormMetaData
        /// </summary>
        /// <param name="flexMetaControl"></param>
        /// <returns></returns>
        public static FlexControlDetails MapFlexControlDetails(this FormFlexListControlControlMetaData flexMetaControl)
        {
            // Copies the flex list's general-settings flags one to one; AllowCreate becomes
            // allowNew and AllowUnLink becomes allowUnlink.
            FlexControlDetails cControlDetails = new FlexControlDetails
            {
                allowDelete = flexMetaControl.FlexListSettings.GeneralSettings.AllowDelete,
                allowEdit = flexMetaControl.FlexListSettings.GeneralSettings.AllowEdit,
                allowLink = flexMetaControl.FlexListSettings.GeneralSettings.AllowLink,
                allowUnlink = flexMetaControl.FlexListSettings.GeneralSettings.AllowUnLink,
                allowNew = flexMetaControl.FlexListSettings.GeneralSettings.AllowCreate,
                relatedBusinessObject = flexMetaControl.FlexListSettings.GeneralSettings.RelatedObject,
                relationshipName = flexMetaControl.FlexListSettings.GeneralSettings.RelationName,
                templates = new List<FlexTemplates>()
            };
            var templates = flexMetaControl.FlexListSettings.TemplatesConfigurations;
            // Adds one template entry per configured key, in the dictionary's enumeration order,
            // using the key as the business object name together with its view form and new/edit
            // form names.
            foreach (string key in templates.Keys)
            {
                var template = templates[key];

                FlexTemplates flexInfo = new FlexTemplates
                {
                    boName = key,
                    ViewFormName = template.ViewForm,
                    EditFormName = template.NewEditForm
                };
                cControlDetails.templates.Add(flexInfo);
            }
            return cControlDetails;
        }
        /// <summary>
        /// This Method Converts the ValidatedFieldMetaData of ValidatedField Type FormDefinition MetaData into ValidatedField model defined in the RestApi Service
        /// for the respective fields
        /// </summary>
        /// <param name="valFieldmetadata"></param>
        /// <param name="key"></param>
        /// <param name="values"></param>
        /// <param name="sameAs"></param>
        /// <returns></returns>
        public static ValidatedField MapFormDefToValidatedField(this IValidatedFieldMetaData valFieldmetadata, string key, List<ValidatedValues> values,string sameAs=null)
        {
          
            ValidatedField validatedField = new ValidatedField
            {
                FieldName = key,
                FieldRef = valFieldmetadata?.Condition?.FieldRefs?.Where(f => !f.StartsWith("(other)")).ToList(),
                values = values,
                SameAs= sameAs
            };

            return validatedField;
        }

    

        /// <summary>
        /// Checks if ValidationListRequestModel is not empty
        /// </summary>
        /// <param name="requestpayload"></param>
        /// <returns></returns>
        public static bool CheckValidationPayload(this ValidationListRequestModel requestpayload)
        {
            // The payload counts as usable only when dependent is set and actualfield is
            // non-empty.
            return requestpayload.dependent != null && !string.IsNullOrEmpty(requestpayload.actualfield);
        }

        /// <summary>
        /// Parse the dictionary to return ValidationValues 
        /// </summary>
        /// <param name="dict"></param>
        /// <returns></returns>
        public static Dictionary<string, List<ValidatedValues>> ParseValidationValues(this Dictionary<string,ValidationListClientDataContainer> dict)
        {
            Dictionary<string, List<ValidatedValues>> validatedFields = new Dictionary<string, List<ValidatedValues>>(); 
            foreach (string key in dict.Keys)
            {

                List<ValidatedValues> values = new List<ValidatedValues>();
                // Keys whose container or Data is null are left out of the result entirely rather
                // than mapped to an empty list.
                if (dict[key]?.Data != null)
                {
                    foreach (var ar in dict[key]?.Data)
                    {
                        // Each row is read by position: element 3 becomes the value and element 1
                        // the label, so every row must have at least four elements.
                        ValidatedValues value = new ValidatedValues
                        {
                            value = ar[3],
                            Label = ar[1]
                        };

                        values.Add(value);
                    }
                    validatedFields.Add(key, values);
                }

            }
            return validatedFields;
        }
        /// <summary>
        /// checks whether the fields Required Rule is Disabled
        /// </summary>
        /// <param name="rulemetadata"></param>
        /// <param name="key"></param>
        /// <returns></returns>
        public static bool isRequiredRuleDisabled(this IRuleMetaData rulemetadata, string key)
        {
            // Returns true only when the disabled map exists, contains the key and holds true for
            // it; a missing map or key counts as not disabled.
            return rulemetadata.RequiredDisabled != null && rulemetadata.RequiredDisabled.ContainsKey(key) &&
                     rulemetadata.RequiredDisabled[key];
  
        }

        /// <summary>
        /// Set's all the default values from empty model
        /// </summary>
        /// <param name="model"></param>
        /// <param name="clientId"></param>
        /// <param name="tablemetadata"></param>
        public static Dictionary<string, object> SetDefaultValues(this DataModel model, string clientId , IReadOnlyDictionary<string, IFieldMetaData> tablemetadata)
        {
            // An unknown clientId returns null rather than an empty dictionary.
            DataObject obj =  model.Objects.ContainsKey(clientId) ? model.Objects[clientId] : null;
            if (obj != null)
            {
                // Keeps non-null values whose key, after ParseGroupBOKey, names a known field that
                // is not a collection and whose type lacks the Link flag. The original keys are
                // kept in the result, and a null Values collection yields null.
                return obj.Values?.Where(x => x.Value != null && tablemetadata.ContainsKey(FormMetaDataHelper.ParseGroupBOKey(x.Key))
            && tablemetadata[FormMetaDataHelper.ParseGroupBOKey(x.Key)].FieldType != FieldType.Collection
            && !tablemetadata[FormMetaDataHelper.ParseGroupBOKey(x.Key)].FieldType.HasFlag(FieldType.Link))
            .ToDictionary(x => x.Key, x => x.Value);

            }
            return null;

        }


        /// <summary>
        /// Returns null for a null formResponse, and returns it untouched when there are neither
        /// errors nor a required prompt. Otherwise it adds prompt data and field messages, then
        /// marks the form invalid.
        /// </summary>
        public static FormValidationResponse ParseExceptionToFormValidationResponse(this SaveAndActionResponse response,FormValidationResponse formResponse)
        {
            if (formResponse == null)
                return null;

            var errors = response.errors;

            if (!errors.HasErrors() && !errors.IsPromptRequired)
                return formResponse;

            if (errors.IsPromptRequired)
            {
                formResponse.promptResponse = new PromptResponse();
                var promptData = response.promptParams;
                // The prompt parameters are converted in place, so the same PromptData objects on
                // the response now carry the standard type names.
                formResponse.promptResponse.PromptParams = ConvertISMFieldTypeToStandard(promptData);
            }
            if (errors.validationErrors != null && errors.validationErrors.Count() > 0)
            {
                var valObject = errors.validationErrors;
                // Records fields already reported, prefixed "req." or "val.", so a field gets at
                // most one message of each kind across all business objects. For example, "Status"
                // failing NotEmpty in two objects produces a single "Status is Required." entry.
                Dictionary<string, string> keyValuePairs = new Dictionary<string, string>();
                foreach (string boKey in valObject.Keys)
                {
                   var fieldErrors =  valObject[boKey].fieldErrors;
                    foreach (string fieldKey in fieldErrors.Keys)
                    {
                        var errorfield = fieldErrors[fieldKey];
                        
                        // Only the NotEmpty and UndefinedValidatedValue labels produce messages.
                        // Other field errors add nothing, but the form is still marked invalid
                        // below.
                        if (errorfield.fieldLabel == "NotEmpty")
                        {
                            if (!keyValuePairs.ContainsKey("req." + fieldKey))
                            {

                                ValidationResponse validation = new ValidationResponse
                                {
                                    fieldName = fieldKey,
                                    message = fieldKey + " is Required."
                                };
                                formResponse.BusinessRuleValidationResponse.Add(validation);
                                keyValuePairs.Add("req." + fieldKey, "Required");
                            }
                          
                        }else if (errorfield.fieldLabel == "UndefinedValidatedValue")
                        {
                            if (!keyValuePairs.ContainsKey("val." + fieldKey))
                            {

                                ValidationResponse validation = new ValidationResponse
                                {

                                    fieldName = fieldKey,
                                    message = "value of " + fieldKey + " is not in validation list."
                                };
                                formResponse.ValidationRuleResponse.Add(validation);
                                keyValuePairs.Add("val." + fieldKey, "Validated");

                            }
                        }
                    }

                }
            }

            
   
            // Reached whenever there are errors or a prompt is required, even when no field
            // message was added.
            formResponse.isValid = false;

            return formResponse;
        }

        /// <summary>
        /// Method to convert ISM Fieldtype to Standard Type
        /// </summary>
        /// <param name="promptData"></param>
        /// <returns></returns>
        public static IEnumerable<PromptData> ConvertISMFieldTypeToStandard(this IEnumerable<PromptData> promptData)
        {
            // Changes each item's FieldType in place and returns the same sequence. Matching here
            // is case-sensitive: "string" becomes "Text", "text" becomes "TextMax" and "list"
            // becomes "Validated", and other names are left as they are.
            foreach (PromptData pData in promptData)
            {
                switch (pData.FieldType)
                {
                    case "string":
                        pData.FieldType = "Text";
                        break;
                    case "text":
                        pData.FieldType = "TextMax";
                        break;
                    case "list":
                        pData.FieldType = "Validated";
                        break;

                }

            }

            return promptData;
        }
        /// <summary>
        /// Method to convert Standard FieldType to ISM Type
        /// </summary>
        /// <param name="promptData"></param>
        /// <returns></returns>
        public static IEnumerable<PromptData> ConvertStandardTypeToISM(this IEnumerable<PromptData> promptData)
        {
            foreach (PromptData pData in promptData)
            {
                // Matching here ignores case and undoes the mapping above, so "string" becomes
                // "Text" and then "string" again. FieldType must be non-null, because ToLower is
                // called on it.
                switch (pData.FieldType.ToLower())
                {
                    case "text":
                        pData.FieldType = "string";
                        break;
                    case "textmax":
                        pData.FieldType = "text";
                        break;
                    case "validated":
                        pData.FieldType = "list";
                        break;
                  
                }

            }
            return promptData;
        }
        /// <summary>
        /// Checks all null value Type
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static bool CheckForEmptyValue(this object value)
        {
            if (value == null)
                return true;
            try {
                return string.IsNullOrEmpty(value as string);
            }
            catch (System.Exception)
            {
                return false;
            }
            
        }
        /// <summary>
        /// Method to Convert Dictionary To Object Dynamically
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="dict"></param>
        /// <returns></returns>
        public static T ToObject<T>(this IDictionary<string, object> dict)
         where T : class, new()
        {
            // Each dictionary key must exactly match, case-sensitively, a public property of T,
            // and each value must be assignable to that property. Otherwise GetProperty returns
            // null or SetValue throws.
            T data = new T();
            Type dataType = data.GetType();
            foreach (var item in dict)
            {

                dataType.GetProperty(item.Key).SetValue(data, item.Value);

            }
            return data;
        }


        /// <summary>
        /// Checks if the url is a webhook processor URL
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        /// <example>
        /// url.IsWebhookUrl()
        /// </example>
        public static bool IsWebhookUrl(this string url)
        {
            // Null, empty or whitespace URLs are never treated as webhook URLs.
            if (string.IsNullOrWhiteSpace(url))
            {
                return false;
            }

            // Check if the path contains the webhook processor path
            return url.IndexOf("api/rest/webhooks", StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
