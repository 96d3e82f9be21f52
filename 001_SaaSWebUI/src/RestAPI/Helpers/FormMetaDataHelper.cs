/*
 * Builds REST-facing form descriptions, validation-list values and validated saves for business
 * objects, all on top of read-only metadata lookups through Meta.Readonly.
 * GetFormMetaDataDefinition loads a FormDef and MapFormMetaData turns it into controls, required
 * rules, validation lists and, when asked, default values. ValidateBusinessObjectData checks a
 * payload against the table's required expressions and validation lists, then runs
 * ExecuteInsertOp, ExecuteUpdateOp or ExecuteDeleteOp through the resolved IODataTransaction.
 * Several methods share the "(newCli1)" placeholder record id as the key of a throwaway DataModel,
 * because the validation-list lookup reads field values from a record under that id. Public
 * methods catch their own exceptions, log them and return null.
 */
using Autofac;
using DataLayer;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using Newtonsoft.Json.Linq;
using SaaS.Localization.Infrastructure;
using SaaS.WebUI.Action;
using SaaS.WebUI.RestAPI.Container;
using SaaS.WebUI.RestAPI.Interfaces;
using SaaS.WebUI.RestAPI.Model;
using ServiceManager.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using FieldType = MetaDataDefinition.Revisions.R1.FieldType;

namespace SaaS.WebUI.RestAPI.Helpers
{
    public partial class FormMetaDataHelper : IFormMetaDataHelper
    {

        /// <summary>
        /// A single logger instance is shared by every FormMetaDataHelper object; all errors here
        /// are logged under the same code and the ODATA subsystem.
        /// </summary>
        private static readonly LogAccess _logger = new LogAccess();
        private IODataTransaction dataTransaction;
        /// <summary>
        /// The IoC container is taken when each instance is created, so IoCBuilder must be set up
        /// before the first FormMetaDataHelper is constructed.
        /// </summary>
        private IContainer container = IoCBuilder.GetContainer();

        public FormMetaDataHelper()
        {
            // The resolved transaction service is the only path through which ExecuteInsertOp,
            // ExecuteUpdateOp and ExecuteDeleteOp reach storage.
            dataTransaction = container.Resolve<IODataTransaction>();
        }

        public bool ValidateBusinessObject(string boname)
        {
            // The check is case-insensitive and only looks at the final character, so "Incidents"
            // and "bus" both pass while "incident" and an empty or null name fail.
            return !String.IsNullOrEmpty(boname) && boname.ToLower().EndsWith("s");
        }

        public bool isValidOperation(string op)
        {
            if (String.IsNullOrEmpty(op))
            {
                return false;
            }

            var valid_ops = new string[] { "insert", "update", "delete" };
            // Matching ignores case, so "Insert" and "DELETE" are accepted; any other text,
            // including null or empty, gives false.
            return valid_ops.Contains(op.ToLower());
        }

        /// <summary>
        /// Remove "s" from boname and converting it to "#id" <br />
        /// ex: "incidents" will convert to "incident", then it will convert to "incident#"
        /// </summary>
        /// <param name="boName"></param>
        /// <returns></returns>
        public string GetValidBusinessobjectName(string boName)
        {
            // Trace for "Incidents__Tasks": it ends in "s", so one character is dropped to give
            // "Incidents__Task", and then the "__" branch on the next line yields
            // "Incidents#Task". For "incident", which has no "s" suffix, nothing is removed and
            // the result is "incident#".
            string bo = ValidateBusinessObject(boName) ? boName.Remove(boName.Length - 1) : boName;
            // Only names without "__" get a trailing "#". Every "__" is replaced, so "a__b__c"
            // becomes "a#b#c". The result is the key format used for Meta.Readonly lookups.
            // Applying this method twice is not idempotent: "incident#" would become "incident##".
            return bo.Contains("__") ? bo.Replace("__", "#") : bo + "#";
        }

        /// <summary>
        /// to fetch FormDef
        /// To explicity intialize a form, set needIntialize to true
        /// </summary>
        /// <param name="boName"></param>
        /// <param name="FormName"></param>
        /// <param name="sessionContext"></param>
        /// <param name="needIntialize"></param>
        /// <returns></returns>
        public FormMetaDataDefinition GetFormMetaDataDefinition(string boName, string FormName, ISessionContext sessionContext, bool needIntialize = false)
        {
            // Missing inputs give null without logging, and so does a form that cannot be found,
            // since GetFormDef then returns null and MapFormMetaData rejects a null def.
            if (string.IsNullOrEmpty(FormName) || string.IsNullOrEmpty(boName) || sessionContext == null)
            {
                return null;
            }
            try
            {
                FormDef def = GetFormDef(boName, FormName, sessionContext);

                return MapFormMetaData(def, FormName, sessionContext, boName, needIntialize);
            }
            catch (Exception err)
            {
                // Any failure while loading or mapping is logged with the form name and turned
                // into a null result, so callers see null both for bad input and for errors.
                _logger.LogError("APP-ODA-05401", ServiceManager.Logging.SubSystemID.ODATA, new LoggingContext((sessionContext).ApplicationID()), err, "Unable to fetch formDef for Form " + FormName);
                return null;
            }

        }

        private FormDef GetFormDef(string boName, string FormName, ISessionContext sessionContext)
        {
            boName = GetValidBusinessobjectName(boName);

            // The form is looked up by FormName alone; a form that does not exist ends the method
            // with null before any toolbar work.
            IFormMetaData form = Meta.Readonly.Get<IFormMetaData>(FormName, sessionContext);

            if (form == null)
            {
                return null;
            }

            // Toolbar expressions are taken for the form's own table (form.TableRef), not for the
            // business object name passed in.
            var toolbarExpressions = ActionController.GetToolbarExpressions(form.TableRef, sessionContext);

            // All field references from all toolbar expressions are flattened and de-duplicated,
            // so FormDef gets each field once; when the controller returns null, FormDef receives
            // null instead of an empty list.
            IEnumerable<string> toolbarExpressionFields = toolbarExpressions == null ? null : toolbarExpressions.SelectMany(e => e.FieldRefs).Distinct();

            return new FormDef(sessionContext, FormName, form, toolbarExpressionFields, null);

        }

        /// <summary>
        /// To Parse PolyMorphic Keyname 
        ///  ex: "interaction.Owner" return "Owner"
        /// "Owner" return "Owner"
        /// </summary>
        /// <param name="keyname"></param>
        /// <returns></returns>
        public static string ParseGroupBOKey(string keyname)
        {
            // Only the text after the last dot is kept, so "a.b.Owner" gives "Owner" and a key
            // ending in "." gives an empty string. A null keyname throws here.
            if (keyname.Contains("."))
            {
                var splitvalue = keyname.Split('.');
                keyname = splitvalue[splitvalue.Length - 1];
            }
            return keyname;
        }

        /// <summary>
        /// Mapping FormDef lib file to FormDef resource
        /// </summary>
        /// <param name="def"></param>
        /// <param name="FormName"></param>
        /// <param name="session"></param>
        /// <param name="businessobject"></param>
        /// <param name="isIntialize"></param>
        /// <returns></returns>
        public FormMetaDataDefinition MapFormMetaData(FormDef def, string FormName, ISessionContext session, string businessobject, bool isIntialize = false)
        {
            // The placeholder record id passed to FormDefaultData, to the validation-list lookup
            // and to SetDefaultValues; all three must use the same value, because the lookup and
            // the default-value extraction find the record by this key.
            string mockRecId = "(newCli1)";
            // check if form is valid
            if (def == null || string.IsNullOrEmpty(FormName) || session == null || string.IsNullOrEmpty(businessobject))
            {
                return null;
            }

            try
            {
                // The null-conditional chains make a FormDef with missing form, rule or table
                // metadata yield nulls here instead of throwing; only missing controls end the
                // mapping.
                var cntrls = def?.FormMeta?.Controls;
                var ruleMeta = def?.RuleMeta;
                var reqdEx = def?.RuleMeta?.RequiredExpressions;
                var fields = def?.TableMeta?.Fields;
                var validatedFields = def?.TableMeta?.ValidatedFields;

                if (cntrls == null)
                {
                    return null;
                }

                List<BusinessObjectRequiredRule> boRequiredRules = new List<BusinessObjectRequiredRule>();
                List<FormMetaDataControl> controls = new List<FormMetaDataControl>();
                List<ValidatedField> validationList = new List<ValidatedField>();
                Dictionary<string, IValidatedFieldMetaData> vfields = new Dictionary<string, IValidatedFieldMetaData>();

                // Controls are read with the raw key, but fields, required expressions and
                // validated fields are matched with the parsed key. For example,
                // "interaction.Owner" is looked up as "Owner" in the table metadata.
                foreach (var key in cntrls.Keys)
                {
                    // parse key in case of polymorphic keyname
                    var Key = ParseGroupBOKey(key);
                    var cntrl = cntrls[key];
                    var isRequired = false;

                    // When the mapping gives null, the control is skipped completely: it gets no
                    // required rule and no validated-field entry either.
                    var metacontrol = RestAPIExtensions.MapFormDefToFormControl(cntrl, fields, Key);
                    if (metacontrol != null)
                    {
                        if (reqdEx != null && reqdEx.ContainsKey(Key))
                        {
                            var ex = reqdEx[Key];
                            var boRequiredRule = RestAPIExtensions.MapFormDefToRequiredRule(ex, Key);
                            // A control is flagged required only when its rule references no
                            // fields, so it is unconditional, and the rule is not disabled.
                            // Conditional or disabled rules are still added to the rules list but
                            // leave isRequired false.
                            isRequired = ex.FieldRefs.Count() == 0 && !RestAPIExtensions.isRequiredRuleDisabled(ruleMeta, Key);

                            boRequiredRules.Add(boRequiredRule);
                        }

                        metacontrol.isRequired = isRequired;
                        controls.Add(metacontrol);

                        if (validatedFields != null && validatedFields.ContainsKey(Key))
                        {
                            var validateddata = validatedFields[Key];
                            // Dictionary.Add throws on a repeated key. Two polymorphic controls
                            // that share a last segment, such as "a.Owner" and "b.Owner", both
                            // produce "Owner", so the second one throws here; the outer catch then
                            // logs the error and returns null.
                            vfields.Add(Key, validateddata);
                        }
                    }
                }

                // The name is converted only here, after the control loop, and it is the converted
                // name that FormDefaultData uses for its table lookup.
                businessobject = GetValidBusinessobjectName(businessobject);

                // This first default-data pass gives the validation-list lookup a record to read
                // from. Without initialization it is just an empty record for the table.
                var formData = FormDefaultData(isIntialize, FormName, businessobject, mockRecId, session);
                // Validation data is requested only for the validated fields of controls that were
                // mapped, and an empty cache dictionary is passed each time.
                var validationListData = DataLayer.ValidationListDataController.GetFormValidationListData(mockRecId, formData, new Dictionary<string, FieldValidationTable>(), vfields, session);


                if (validationListData != null)
                {

                    var parsedValidationListData = RestAPIExtensions.ParseValidationValues(validationListData);

                    // A field whose values were parsed gets its own list. Otherwise, a field whose
                    // entry has SameAs set is emitted as a reference to another field's list, with
                    // no values of its own. Fields that match neither case are left out.
                    foreach (var key in validationListData.Keys)
                    {
                        if (validatedFields.ContainsKey(key) && parsedValidationListData.ContainsKey(key))
                        {
                            var validatedField = RestAPIExtensions.MapFormDefToValidatedField(validatedFields[key], key, parsedValidationListData[key]);
                            validationList.Add(validatedField);
                        }
                        else if (validationListData[key].SameAs != null)
                        {
                            var validatedField = RestAPIExtensions.MapFormDefToValidatedField(validatedFields[key], key, null, (string)validationListData[key].SameAs);
                            validationList.Add(validatedField);
                        }
                    }
                }

                // Default data is fetched a second time only after the session language is
                // switched to the configured default language. The switch changes the caller's
                // session object itself, and the cast throws for any ISessionContext that is not a
                // SessionContext, which the catch below turns into null.
                if (isIntialize)
                {
                    // re-initialize the formdef with the defaultlanguage as current display language of the object.
                    ((SessionContext)session).SetLanguage(LocalizationInstance.LanguageConfiguration.DefaultLanguage);
                    formData = FormDefaultData(isIntialize, FormName, businessobject, mockRecId, session);
                }

                // Default values are extracted from the placeholder record only when initializing;
                // otherwise defaultValues stays null even though formData was built.
                return new FormMetaDataDefinition
                {
                    BusinessObjectRequiredRules = boRequiredRules,
                    FormMeta = new FormMetaData
                    {
                        Controls = controls,
                    },
                    ValidatedFields = validationList,
                    defaultValues = isIntialize ? RestAPIExtensions.SetDefaultValues(formData, mockRecId, fields) : null,
                };
            }
            catch (Exception err)
            {
                // This catch block also handles exceptions thrown by the validation-list
                // controller and by the language switch, so a partially built definition is never
                // returned.
                _logger.LogError("APP-ODA-05401", ServiceManager.Logging.SubSystemID.ODATA, new LoggingContext(session.ApplicationID()), err, "Error Occured when creating a form definition.");
                return null;
            }

        }

        /// <summary>
        /// return data that are required
        /// </summary>
        /// <param name="isInitialize"></param>
        /// <param name="formName"></param>
        /// <param name="businessobject"></param>
        /// <param name="CLI_Id"></param>
        /// <param name="session"></param>
        /// <returns></returns>
        public DataModel FormDefaultData(bool isInitialize, string formName, string businessobject, string CLI_Id, ISessionContext session)
        {
            DataModel formData = null;

            // Without initialization, a single blank DataObject for the table is registered under
            // the placeholder id; with initialization, the form's own default-data logic fills the
            // model.
            if (!isInitialize)
            {
                formData = new DataModel();
                DataObject source = new DataObject((ITableMetaData)Meta.Readonly.Get<ITableMetaData>(businessobject, session))
                {
                    RecordId = CLI_Id
                };

                // The record is keyed by its RecordId, which equals CLI_Id, so later lookups by
                // CLI_Id find it.
                formData.Objects.Add(source.RecordId, source);
            }
            else
            {
                formData = FormData.GetFormDefaultData(formName, businessobject, CLI_Id, null, null, null, null, null, session).Data;
            }

            return formData;
        }

        /// <summary>
        /// to fetch validation list values for a particular field group by its validation list type
        /// see <see cref="SaaS.WebUI.RestAPI.Helpers.RestAPIExtensions.ParseValidationValues(Dictionary{string, DataLayer.ValidationListClientDataContainer})"/> for format retuned by this function
        /// </summary>
        /// <param name="fieldRefs"></param>
        /// <param name="dependentValues">dependent values of the field ref</param>
        /// <param name="businessobject"></param>
        /// <param name="session"></param>
        /// <returns></returns>
        public IDictionary<string, List<ValidatedValues>> GetValidationListValues(List<string> fieldRefs, IDictionary<string, object> dependentValues, string businessobject, ISessionContext session)
        {
            // Empty lists or dictionaries are allowed; only nulls and an empty business object
            // name give an immediate null.
            if (fieldRefs == null || dependentValues == null || session == null || string.IsNullOrEmpty(businessobject))
            {
                return null;
            }
            try
            {
                // Callers pass the REST-style name, such as "incidents"; passing an already
                // converted name like "incident#" would be converted again and no longer match.
                businessobject = GetValidBusinessobjectName(businessobject);

                var tablemeta = Meta.Readonly.Get<ITableMetaData>(businessobject, session);

                if (tablemeta == null)
                {
                    var err = new Exception("Unable fetch table metadata");
                    _logger.LogError("APP-ODA-05401", ServiceManager.Logging.SubSystemID.ODATA, new LoggingContext((session).ApplicationID()), err, "Unable to find Table metadata for businessobject " + businessobject);

                    // This exception, like the two checks below, ends up in this method's catch
                    // block, so the caller receives null rather than an exception.
                    throw err;
                }

                // Every dependent key must be a real field of the table; one unknown key rejects
                // the whole request.
                foreach (var key in dependentValues.Keys)
                {
                    if (!tablemeta.Fields.ContainsKey(key))
                    {
                        var err = new Exception("Cannot find dependent Field " + key + " in field metadata. Please reverify the field name ");

                        _logger.LogError("APP-ODA-05401", ServiceManager.Logging.SubSystemID.ODATA, new LoggingContext((session).ApplicationID()), err, "Cannot find dependent Field " + key + " in field metadata. Please reverify the field name ");

                        throw err;
                    }
                }

                var vfields = new Dictionary<string, IValidatedFieldMetaData>();
                foreach (var fieldRef in fieldRefs)
                {
                    // Each requested field must have validation metadata. A fieldRef repeated in
                    // the list makes the Add below throw, which also ends in a null result.
                    if (!tablemeta.ValidatedFields.ContainsKey(fieldRef))
                    {
                        throw new Exception("No validation metadata found for " + fieldRef);
                    }

                    var validatedMeta = tablemeta.ValidatedFields[fieldRef];

                    vfields.Add(fieldRef, validatedMeta);
                }


                var dataModel = new DataModel();
                var mockCli = "(newCli1)";

                // The dependent values are written onto the placeholder record so that the
                // validation-list lookup sees them as that record's current values.
                DataObject source = new DataObject(tablemeta)
                {
                    RecordId = mockCli
                };
                foreach (var key in dependentValues.Keys)
                {
                    source.Values.Add(key, dependentValues[key]);
                }

                dataModel.Objects.Add(source.RecordId, source);


                // The raw lookup result is converted into value lists per field, in the format
                // described by ParseValidationValues.
                var resp = RestAPIExtensions.ParseValidationValues(DataLayer.ValidationListDataController.GetFormValidationListData(source.RecordId, dataModel, new Dictionary<string, FieldValidationTable>(), vfields, session));

                return resp;
            }
            catch (Exception err)
            {
                _logger.LogError("APP-ODA-05401", ServiceManager.Logging.SubSystemID.ODATA, new LoggingContext((session).ApplicationID()), err, "Error Occured while fetching fetching validation list.");
                return null;
            }
        }

        /// <summary>
        /// to validate businessobject values against the required rule expression and validation list type<br/>
        /// the values in the data param need to be in string 
        /// </summary>
        /// <param name="businessobject"></param>
        /// <param name="data">data to validate against rules. eg: fields </param>
        /// <param name="context"></param>
        /// <param name="operation">operation tyope . eg: insert , update , delete</param>
        /// <returns>FormValidationResponse <br/> 
        /// for format : <see cref="FormValidationResponse"/></returns>
        public FormValidationResponse ValidateBusinessObjectData(string businessobject, Dictionary<string, object> data, ISessionContext context, string operation)
        {
            try
            {
                // This snapshot is taken before PromptParams is removed and before missing fields
                // are filled in. Required and validation-list checks read from it, so the null or
                // false fillers added later cannot satisfy a required field.
                Dictionary<string, object> orginalValues = new Dictionary<string, object>(data);
                FormValidationResponse formResponse = new FormValidationResponse();
                var actual_businessObject_Name = businessobject;

                List<PromptData> promptData = null;
                if (data.ContainsKey("PromptParams"))
                {
                    // PromptParams must arrive as a JArray, which is what Newtonsoft produces for
                    // a JSON array; any other type fails the cast, and the catch then returns
                    // null. The key is then removed from the caller's dictionary itself.
                    promptData = ((JArray)data["PromptParams"]).ToObject<List<PromptData>>();
                    data.Remove("PromptParams");
                }

                // This copy has no PromptParams and no filler fields, so insert and update send
                // only the fields the caller supplied.
                var orignalData = new Dictionary<string, object>(data); // to store all the original fields given in the data to check later

                businessobject = GetValidBusinessobjectName(businessobject);

                // validate Required expressions/fields
                var rulemeta = Meta.Readonly.Get<IRuleMetaData>(businessobject, context);

                // If either metadata lookup returns null, the member access below throws and the
                // method returns null through the catch.
                var tablemeta = Meta.Readonly.Get<ITableMetaData>(businessobject, context);

                // setting base-line checker - all other key-value pair not in data object will have null assigned to it
                tablemeta.Fields.Keys.Where(k => !data.Keys.Contains(k)).All(f =>
                {
                    if (tablemeta.Fields[f].DataType.ToString()?.ToLower() == "int1")
                    {
                        data.Add(f, false);
                    }
                    else
                    {
                        data.Add(f, null);
                    }
                    return true;
                });

                var reqdExpressions = rulemeta.RequiredExpressions;

                if (reqdExpressions != null)
                {
                    // The resolver reads from the filled data dictionary, so required expressions
                    // that depend on fields the caller omitted see null or false for them.
                    IFieldResolver fieldResolver = new DictionaryFieldResolver(data, businessobject);
                    // One connection is opened for all expression evaluations and is disposed once
                    // the loop ends.
                    using (var cnn = new Connection(context))
                    {
                        // Each required expression is evaluated against the payload; only a true
                        // result on a rule that is not disabled leads to the presence check on the
                        // original values.
                        foreach (var name in reqdExpressions.Keys)
                        {
                            // the rule is evaluated as requied. so we need to check if data keys doesn't contain this rule or data values is null or empty
                            if ((bool)ExpressionEvalContext.GetValueOrPrompt(reqdExpressions[name], fieldResolver, null, context, cnn, null, null, null, null, null, null, null, null, null, null, null, null) && !RestAPIExtensions.isRequiredRuleDisabled(rulemeta, name))
                            {
                                // A field counts as missing when it is absent, null, or judged
                                // empty by CheckForEmptyValue. The lookup below assumes every
                                // required-expression name is a field of the table.
                                if (!orginalValues.ContainsKey(name) || orginalValues[name] == null || RestAPIExtensions.CheckForEmptyValue(orginalValues[name]))
                                {
                                    // dont thrown error for boolean type bcz , FALSE may be considered as "" 
                                    var fieldType = tablemeta.Fields[name].FieldType;
                                    // Boolean fields are never reported as missing, because a
                                    // false value can arrive looking empty.
                                    if (!fieldType.HasFlag(FieldType.Boolean))
                                    {
                                        var response = new ValidationResponse()
                                        {
                                            fieldName = name,
                                            message = name + " is Required."
                                        };

                                        // add to ValidationResponse
                                        formResponse.BusinessRuleValidationResponse.Add(response);
                                    }
                                }
                            }
                        }
                    }
                }

                // Only validated fields that the caller actually sent are checked. The query is
                // lazy, so it runs again at each use below.
                var orignalFields = tablemeta.ValidatedFields.Where(k => orginalValues.ContainsKey(k.Key)).Select(k => k.Key);
                // fetch validation meta and values for fields
                var validationvalues = GetValidationListValues(orignalFields.ToList(), data, actual_businessObject_Name, context);

                // A null result is only an error when there were fields to check; with no
                // validated fields sent, a null result is allowed.
                if (validationvalues == null && orignalFields.Any())
                {
                    throw new Exception("Unable to fetch validation list values for businessobject " + actual_businessObject_Name);
                }

                if (validationvalues != null)
                {
                    // check the data values against the validation list 
                    foreach (var key in validationvalues.Keys)
                    {
                        if (orginalValues.ContainsKey(key))
                        {
                            var orgValue = orginalValues[key]?.ToString();

                            // Values are compared as strings; null or empty values are not checked
                            // against the list. For example, 5 passes when the list holds "5".
                            if (!string.IsNullOrEmpty(orgValue) && !validationvalues[key].Any(val => val.value?.ToString() == orgValue?.ToString()))
                            {
                                var response = new ValidationResponse()
                                {
                                    fieldName = key,
                                    message = "value of " + key + " is not in validation list."
                                };

                                // add to ValidationResponse
                                formResponse.ValidationRuleResponse.Add(response);
                            }
                        }
                    }
                }

                // check any error / response is added to object
                formResponse.isValid = formResponse.BusinessRuleValidationResponse.Count() == 0 && formResponse.ValidationRuleResponse.Count() == 0;

                //process insert / update /delete operation
                if (!string.IsNullOrEmpty(operation) && formResponse.isValid)
                {
                    // An operation other than insert, update or delete leaves returnResult null,
                    // so the validation-only response is returned unchanged.
                    SaveAndActionResponse returnResult = null;
                    switch (operation.ToLower())
                    {
                        case "insert":
                            {
                                // The insert receives the copy made before filling, so fields the
                                // caller omitted are not written as null.
                                returnResult = ExecuteInsertOp(businessobject, orignalData, promptData, context);
                                break;
                            }

                        case "update":
                            {
                                returnResult = ExecuteUpdateOp(businessobject, orignalData, promptData, context);
                                break;
                            }

                        case "delete":
                            {
                                returnResult = ExecuteDeleteOp(businessobject, orignalData, context);
                                break;
                            }
                        default:
                            {
                                break;
                            }

                    }

                    // The save result is merged into the response; this can replace the response
                    // object, so formResponse is re-read below.
                    if(returnResult != null)
                    {
                        // parse to frontend response
                        formResponse = RestAPIExtensions.ParseExceptionToFormValidationResponse(returnResult, formResponse);
                    }

                    // When the save asks for prompts, the validation lists for the prompted fields
                    // are attached to the prompt response.
                    if (formResponse?.promptResponse?.PromptParams != null)
                    {
                        formResponse = AddValidationFieldsToPrompt(formResponse.promptResponse.PromptParams, formResponse, context);
                    }
                }


                return formResponse;
            }
            catch (Exception err)
            {
                _logger.LogError("APP-ODA-05401", ServiceManager.Logging.SubSystemID.ODATA, new LoggingContext(context.ApplicationID()), err, "Error Occured while Validation Businessobject");
                return null;
            }
        }

        /// <summary>
        /// to Execute the insert operation on businessobject
        /// </summary>
        /// <param name="businessobject"></param>
        /// <param name="data"></param>
        /// <param name="promptData"></param>
        /// <param name="context"></param>
        /// <returns>SaveAndActionResponse</returns>
        /// <exception cref="Exception"></exception>
        private SaveAndActionResponse ExecuteInsertOp(string businessobject, Dictionary<string, object> data, List<PromptData> promptData, ISessionContext context)
        {
            // RecId is mandatory for insert, update and delete. The exception propagates to
            // ValidateBusinessObjectData, which logs it and returns null.
            if (data == null || !data.ContainsKey("RecId"))
            {
                throw new Exception("Unable to find the RecId from payload.");
            }

            ObjectCommandData objCommand = new ObjectCommandData()
            {
                Fields = new List<ObjectCommandDataFieldValue>()
            };

            objCommand.ObjectType = businessobject;

            // RecId becomes the object id and is removed from data so that it is not also sent as
            // a field. This removal changes the dictionary passed in, which is the orignalData
            // copy in ValidateBusinessObjectData.
            objCommand.ObjectId = data["RecId"].ToString();
            data.Remove("RecId");

            // Fields are added in key order, with each value stringified; null values stay null.
            foreach (KeyValuePair<string, object> pair in data.OrderBy(pair => pair.Key))
            {
                objCommand.Fields.Add(new ObjectCommandDataFieldValue { Name = pair.Key, Value = pair.Value?.ToString() });
            }

            var ret = new SaveAndActionResponse();

            using (var objTransaction = new ObjectTransaction(context))
            {
                objTransaction.AddInsert(false, objCommand.ObjectType, objCommand.ObjectId);

                // Prompt answers are attached only when at least one is present, so an empty list
                // leaves the transaction's PromptParams untouched.
                if (promptData != null && promptData.Count() > 0)
                {
                    objTransaction.PromptParams = promptData;
                }

                // The transaction is disposed when the using block ends, after ProcessData has run
                // with the "Create" verb.
                ret = dataTransaction.ProcessData(context, objTransaction, objCommand, ret, "Create", false);
            }

            return ret;
        }

        /// <summary>
        /// to Execute the update operation on businessobject
        /// </summary>
        /// <param name="businessobject"></param>
        /// <param name="data"></param>
        /// <param name="promptData"></param>
        /// <param name="context"></param>
        /// <returns>SaveAndActionResponse</returns>
        /// <exception cref="Exception"></exception>
        private SaveAndActionResponse ExecuteUpdateOp(string businessobject, Dictionary<string, object> data, List<PromptData> promptData, ISessionContext context)
        {
            if (data == null || !data.ContainsKey("RecId"))
            {
                throw new Exception("Unable to find the RecId from payload.");
            }

            ObjectCommandData objCommand = new ObjectCommandData()
            {
                Fields = new List<ObjectCommandDataFieldValue>()
            };

            objCommand.ObjectType = businessobject;

            // Unlike insert, RecId is left in data, so it is also sent as a field of the update.
            objCommand.ObjectId = data["RecId"].ToString();

            foreach (KeyValuePair<string, object> pair in data.OrderBy(pair => pair.Key))
            {
                objCommand.Fields.Add(new ObjectCommandDataFieldValue { Name = pair.Key, Value = pair.Value?.ToString() });
            }

            var ret = new SaveAndActionResponse();

            using (var objTransaction = new ObjectTransaction(context))
            {

                // The update is registered with every supplied field, and fields are identified by
                // their Name.
                objTransaction.AddUpdate<ObjectCommandDataFieldValue>(objCommand.ObjectType, objCommand.ObjectId, objCommand.Fields, s => s.Name);

                if (promptData != null && promptData.Count() > 0)
                {
                    objTransaction.PromptParams = promptData;
                }

                ret = dataTransaction.ProcessData(context, objTransaction, objCommand, ret, "Update", false);
            }

            return ret;

        }

        /// <summary>
        /// to Execute the delete operation on businessobject
        /// </summary>
        /// <param name="businessobject"></param>
        /// <param name="data"></param>
        /// <param name="context"></param>
        /// <returns>SaveAndActionResponse</returns>
        /// <exception cref="Exception"></exception>
        private SaveAndActionResponse ExecuteDeleteOp(string businessobject, Dictionary<string, object> data, ISessionContext context)
        {

            if (data == null || !data.ContainsKey("RecId"))
            {
                throw new Exception("Unable to find the RecId from payload.");
            }

            ObjectCommandData objCommand = new ObjectCommandData()
            {
                Fields = new List<ObjectCommandDataFieldValue>()
            };

            objCommand.ObjectType = businessobject;


            // Only the RecId matters here; other payload fields are ignored and the field list
            // stays empty.
            objCommand.ObjectId = data["RecId"].ToString();

            var ret = new SaveAndActionResponse();

            using (var objTransaction = new ObjectTransaction(context))
            {
                // The record is registered through AddUpdate with the empty field list and then
                // handed to ProcessData with the "Delete" verb.
                objTransaction.AddUpdate<ObjectCommandDataFieldValue>(objCommand.ObjectType, objCommand.ObjectId, objCommand.Fields, s => s.Name);

                ret = dataTransaction.ProcessData(context, objTransaction, objCommand, ret, "Delete", false);
            }

            return ret;
        }

        /// <summary>
        /// to fetch formResponse and prompt response with validation fields
        /// </summary>
        /// <param name="promptData"></param>
        /// <param name="formResponse"></param>
        /// <param name="context"></param>
        /// <returns></returns>
        private FormValidationResponse AddValidationFieldsToPrompt(IEnumerable<PromptData> promptData, FormValidationResponse formResponse, ISessionContext context)
        {
            // This holds the result: table name mapped to validated fields, and only tables with
            // at least one entry are added.
            IDictionary<string, IEnumerable<ValidatedField>> keyValuePairs = new Dictionary<string, IEnumerable<ValidatedField>>();
            // This table-metadata cache is filled by GetValidatedFieldMetaData and then read in
            // the second loop, so each table is fetched only once.
            IDictionary<string, ITableMetaData> cachedMeta = new Dictionary<string, ITableMetaData>();

            // Prompted fields are grouped by table; each field is kept once per table and its
            // metadata may be null.
            IDictionary<string, Dictionary<string, IValidatedFieldMetaData>> validatedFieldDictionary = new Dictionary<string, Dictionary<string, IValidatedFieldMetaData>>();

            foreach (var validationPrompt in promptData)
            {
                // Only prompts whose FieldType is "Validated" are considered; all other prompts
                // are ignored.
                if (validationPrompt.FieldType != "Validated") { continue; }

                // fetch validatedmeta from cachemeta -> then fetch from tablemeta
                var validatedMeta = GetValidatedFieldMetaData(cachedMeta, validationPrompt.PromptObjectType, context, validationPrompt.FieldName);

                // A repeated field for the same table keeps the metadata stored the first time it
                // was seen.
                if (validatedFieldDictionary.ContainsKey(validationPrompt.PromptObjectType))
                {
                    if (!validatedFieldDictionary[validationPrompt.PromptObjectType].ContainsKey(validationPrompt.FieldName))
                    {
                        validatedFieldDictionary[validationPrompt.PromptObjectType].Add(validationPrompt.FieldName, validatedMeta);
                    }
                }
                else
                {
                    validatedFieldDictionary.Add(validationPrompt.PromptObjectType, new Dictionary<string, IValidatedFieldMetaData>() { { validationPrompt.FieldName, validatedMeta } });
                }
            }

            foreach (var tableref in validatedFieldDictionary.Keys)
            {
                var validatedRef = validatedFieldDictionary[tableref];

                // The indexer is guaranteed to find the table here, because
                // GetValidatedFieldMetaData cached every table grouped in the first loop.
                var tablemeta = cachedMeta[tableref];

                var dataModel = new DataModel();

                var mockCli = "(newCli1)";

                // A blank placeholder record is used, so the lists are fetched without any
                // dependent values, unlike GetValidationListValues.
                DataObject source = new DataObject(tablemeta)
                {
                    RecordId = mockCli
                };

                dataModel.Objects.Add(source.RecordId, source);

                var validationListData = DataLayer.ValidationListDataController.GetFormValidationListData(mockCli, dataModel, new Dictionary<string, FieldValidationTable>(), validatedRef, context);

                var parsedValidationListData = RestAPIExtensions.ParseValidationValues(validationListData);

                var validationList = new List<ValidatedField>();

                // The same rule as in MapFormMetaData applies: parsed values give a full list,
                // otherwise a SameAs entry gives a reference, and anything else is dropped.
                foreach (var key in validationListData.Keys)
                {
                    if (validatedRef.ContainsKey(key) && parsedValidationListData.ContainsKey(key))
                    {
                        var validatedField = RestAPIExtensions.MapFormDefToValidatedField(validatedRef[key], key, parsedValidationListData[key]);

                        validationList.Add(validatedField);
                    }
                    else if (validationListData[key].SameAs != null)
                    {
                        var validatedField = RestAPIExtensions.MapFormDefToValidatedField(validatedRef[key], key, null, (string)validationListData[key].SameAs);

                        validationList.Add(validatedField);
                    }
                }

                if (validationList.Count() > 0)
                {
                    keyValuePairs.Add(tableref, validationList);
                }

            }

            // Any ValidatedFields already on the prompt response are replaced, not merged.
            formResponse.promptResponse.ValidatedFields = keyValuePairs;

            return formResponse;
        }

        private IValidatedFieldMetaData GetValidatedFieldMetaData(IDictionary<string,ITableMetaData> cachedMeta, string tableref, ISessionContext context , string fieldName)
        {
            // The lambda runs only on a cache miss; it stores the result, even a null one, so
            // later calls for the same table reuse it.
            Func<ITableMetaData> addTableMetaFunc = () =>
            {
                var tablemeta = Meta.Readonly.Get<ITableMetaData>(tableref, context);
                cachedMeta.Add(tableref, tablemeta);
                return tablemeta;
            };

            var tableMetaData = cachedMeta.ContainsKey(tableref) ? cachedMeta[tableref] : addTableMetaFunc(); 

            // A field without validation metadata yields null, and the caller stores that null as
            // it stands.
            if (tableMetaData.ValidatedFields.ContainsKey(fieldName))
            {
                return tableMetaData.ValidatedFields[fieldName];
            }
            else
            {
                return null;
            }


        }
    }
}
