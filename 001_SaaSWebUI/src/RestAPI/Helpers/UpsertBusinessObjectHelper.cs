/*
 * Checks a JSON upsert payload against a table's metadata, then inserts or updates each record in
 * it. Validate builds an UpsertRequestModel: the listed unique keys must be fields marked unique,
 * every record field must exist on the table, and each record must contain at least one unique
 * key. UpsertBusinessObject then handles each record in turn. It looks for an existing object by
 * that record's unique fields, inserts when none is found and otherwise updates the first match,
 * then reads the object back into the response. A failure on one record is recorded as an "Error"
 * entry rather than ending the batch. Both methods use the session context given to the
 * constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using ServiceManager.Data.DataTypes;
using JsonReadWrite;
using DataLayer;
using SaaS.WebUI.RestAPI.Handlers;
using SaaS.WebUI.RestAPI.Model;
using RecId = System.String;
using ServiceManager.AppServer.Contract;
using SaaS.WebUI.Services;
using SaaS.WebUI.RestAPI.Interfaces;
using Microsoft.Data.SqlClient;

namespace SaaS.WebUI.RestAPI.Helpers
{
    /// <summary>
    /// Helper object to upsert Business Object
    /// </summary>
    public class UpsertBusinessObjectHelper : IUpsertBusinessObjectInstance
    {
        private IODataTransaction dataTransaction;
        private readonly ICommonServiceAPI commonServiceAPIHelper;
        /// <summary>
        /// This context drives the metadata lookups, the transactions, and the session key and
        /// tenant id.
        /// </summary>
        private ISessionContext context;


        /// <summary>
        /// The context is stored as given; both public methods depend on it.
        /// </summary>
        public UpsertBusinessObjectHelper(ISessionContext Context)
        {
            context = Context;
            dataTransaction = new ODataTransactionHelper();
            commonServiceAPIHelper = new CommonServiceAPIHelper();
        }

        public void Validate(string entity, string payload, out UpsertRequestModel upsertRequestModel)
        {

            var Payload = JObjectCustomWrapper.Parse(payload, null);
            // The model starts with empty lists and PurgeType.None, and both lists are filled only
            // by the checks below.
            upsertRequestModel = new UpsertRequestModel
            {
                UniqueKeys = new List<string>(),
                Recordset = new List<List<ObjectFieldValue>>(),
                PurgeType = PurgeType.None
            };
            // Raises ISM_4000 when the entity has no table metadata.
            var metadata = DataLayer.Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData>(entity, context);
            if (metadata == null)
                throw new CustomExceptionHandler("ISM_4000");

            // Unique fields are the metadata fields flagged Unique; the Contains checks below are
            // case-sensitive.
            List<string> uniqueFields = metadata.Fields.Keys.Where(field => metadata.Fields[field].Unique).ToList();
            // A missing or empty UniqueKeys array is rejected outright.
            if (Payload["UniqueKeys"]?.HasValues ?? false)
            {
                foreach (JToken unique in Payload["UniqueKeys"])
                {
                    if (!uniqueFields.Contains(unique.ToString()))
                    {
                        // Validation errors carry "PayloadValidation" as the outer message and the
                        // detail in the inner exception.
                        throw new Exception("PayloadValidation", new Exception(string.Format("Field '{0}' is not unique", unique)));
                    }
                    else
                        upsertRequestModel.UniqueKeys.Add(unique.ToString());
                }
            }
            else
            {
                throw new Exception("PayloadValidation", new Exception("no unique keys are supplied"));
            }

            var uniqueKeys = upsertRequestModel.UniqueKeys;
            // A missing or empty Recordset is rejected, as is the first record with an unknown
            // field.
            if (Payload["Recordset"]?.HasValues ?? false)
            {
                foreach (JToken records in Payload["Recordset"])
                {
                    List<ObjectFieldValue> objectFieldValues = new List<ObjectFieldValue>();

                    // Each record's JSON object becomes name/value pairs; the values keep their
                    // deserialized types until the upsert turns them into strings.
                    foreach (var field in records.ToObject<Dictionary<string, object>>())
                    {
                        // The name must equal a metadata field key exactly, including case.
                        if (metadata.Fields.Keys.Where(x => x == field.Key).Any())
                        {
                            ObjectFieldValue fieldValue = new ObjectFieldValue
                            {
                                Name = field.Key,
                                Value = field.Value
                            };
                            objectFieldValues.Add(fieldValue);
                        }
                        else
                        {
                            throw new Exception("PayloadValidation", new Exception(string.Format(
                                "The supplied field '{0}' in the recordset is not found in the BusinessObject {1}", field.Key, entity.Replace("#", "").ToString())));
                        }
                    }
                    //mandatory condition to check if there are any unique fields
                    if (objectFieldValues.FindAll(x => uniqueKeys.Contains(x.Name.ToString())).ToList().Count == 0)
                        throw new Exception("PayloadValidation", new Exception("No unique fields found in the recordset"));

                    // Only records that pass every check are added.
                    upsertRequestModel.Recordset.Add(objectFieldValues);

                }
            }
            else
            {
                throw new Exception("PayloadValidation", new Exception("Recordset is empty"));
            }
        }

        /// <summary>
        /// Upsert Business Object 
        /// </summary>
        /// <param name="tableDesignerName"> </param>
        /// <param name="upsertRequestModel"> </param>
        public UpsertResponseModel UpsertBusinessObject(string tableDesignerName, UpsertRequestModel upsertRequestModel)
        {
            OBTATECIntegrationController obtaTecIntegrationController = new OBTATECIntegrationController(context);
            UpsertResponseModel UpsertResponse = new UpsertResponseModel();
            UpsertResponse.BusinessObjects = new List<OBTATECIntegrationUpsertBOResponse>();
            // The session key and tenant id are read before the guard below and must both be
            // non-blank for any work to happen.
            string sessionKey = context.SessionKey();
            string tenantId = context.ApplicationID();
            if (context != null && !string.IsNullOrWhiteSpace(sessionKey) && !string.IsNullOrWhiteSpace(tenantId))
            {
                // One commandData is reused for all records; Fields and ObjectId are overwritten
                // on each pass.
                ObjectCommandData commandData = new ObjectCommandData
                {
                    ObjectType = tableDesignerName
                };

                // Shared by every record, so newObjectIds and errors written for one record are
                // still present for the next.
                SaveAndActionResponse saveAndActionResponse = new SaveAndActionResponse { status = "OK" };

                foreach (var recordset in upsertRequestModel.Recordset)
                {
                    try
                    {
                        // Values become strings; a null value stays null.
                        commandData.Fields = recordset.Select(x => new ObjectCommandDataFieldValue
                        {
                            Name = x.Name,
                            Value = x.Value?.ToString()
                        }).ToList();
                        // Only the unique keys present in this record are used for the existence
                        // lookup.
                        string[] uniqueFieldNames = recordset.FindAll(x => upsertRequestModel.UniqueKeys.Contains(x.Name)).Select(x => x.Name).ToArray();
                        // At most two passes: if the first insert fails with a duplicate-key or
                        // constraint error, the loop looks the record up again, so a row that
                        // appeared in between is updated instead.
                        int retries = 0;
                        while (retries < 2)
                        {
                            List<List<WebServiceBusinessObject>> boList = commonServiceAPIHelper.FindExistingUniqueObject(commandData, uniqueFieldNames, context);
                            // No existing match means an insert.
                            if (boList.Count() == 0)
                            {
                                using (ObjectTransaction tx = new ObjectTransaction(context))
                                {
                                    // Only the first attempt tells the transaction that the caller
                                    // handles SQL constraint exceptions; on the retry they are
                                    // left to the transaction.
                                    tx.IsCallerHandlingSqlConstraintExceptions = retries == 0;
                                    // A fresh record id is generated for each attempt.
                                    commandData.ObjectId = DataModel.GetNewRecordId();
                                    tx.AddInsert(
                                        initializeFields: true,
                                        tableRef: commandData.ObjectType,
                                        objectId: commandData.ObjectId);
                                    try
                                    {
                                        dataTransaction.ProcessData(context, tx, commandData, saveAndActionResponse, "Upsert");
                                    }
                                    catch (Exception e)
                                    {
                                        // Only these two exception types earn a retry, and only on
                                        // the first attempt.
                                        if (e is DataLayer.DuplicateKeyException || e is DataLayer.ConstraintViolationException)
                                        {
                                            retries++;
                                            if (retries < 2)
                                            {
                                                // Clears the id and restarts the loop; leaving the
                                                // using block disposes the failed transaction.
                                                commandData.ObjectId = null;
                                                continue;
                                            }
                                        }
                                        // Any other failure, or a second constraint failure, goes
                                        // to the per-record catch below.
                                        throw;
                                    }
                                    // newObjectIds maps the provisional id to the id actually
                                    // stored.
                                    if (saveAndActionResponse.newObjectIds != null)
                                        commandData.ObjectId = saveAndActionResponse.newObjectIds[commandData.ObjectId];
                                }

                                // When the read-back fails, no entry is added for this record.
                                OBTATECIntegrationFindBOResponse findBOResponse = this.dataTransaction.FindBusinessObject(context, sessionKey, tenantId, commandData.ObjectType, commandData.ObjectId);

                                if (findBOResponse.status == "Success")
                                {
                                    UpsertResponse.BusinessObjects.Add(new OBTATECIntegrationUpsertBOResponse
                                    {
                                        recordValues = recordset,
                                        obj = findBOResponse.obj,
                                        recId = commandData.ObjectId,
                                        status = "Insert"
                                    });
                                }
                                break;
                            }
                            else
                            {
                                using (ObjectTransaction tx = new ObjectTransaction(context))
                                {
                                    // If several objects match the unique fields, only the first
                                    // object of the first result list is updated.
                                    commandData.ObjectId = boList.First().First().RecID;
                                    var nameValuePairs = commandData.Fields.Select(x => new KeyValuePair<string, object>(x.Name, x.Value)).ToList();
                                    // Update errors are added to the shared response's errors
                                    // collection.
                                    tx.AddUpdate(commandData.ObjectType, commandData.ObjectId, nameValuePairs, saveAndActionResponse.errors);
                                    dataTransaction.ProcessData(context, tx, commandData, saveAndActionResponse, "Upsert");
                                    OBTATECIntegrationFindBOResponse findBOResponse = this.dataTransaction.FindBusinessObject(context, sessionKey, tenantId, commandData.ObjectType, commandData.ObjectId);
                                    if (findBOResponse.status == "Success")
                                    {
                                        UpsertResponse.BusinessObjects.Add(new OBTATECIntegrationUpsertBOResponse
                                        {
                                            recordValues = recordset,
                                            obj = findBOResponse.obj,
                                            recId = commandData.ObjectId,
                                            status = "Update"
                                        });
                                    }
                                    // An update never retries, so a failure here goes straight to
                                    // the per-record catch.
                                    break;
                                }
                            }
                        }

                    }
                    catch (Exception ex)
                    {
                        // The error entry keeps the submitted values and the message, and the loop
                        // goes on to the next record.
                        UpsertResponse.BusinessObjects.Add(new OBTATECIntegrationUpsertBOResponse
                        {
                            recordValues = recordset,
                            status = "Error",
                            exceptionReason = ex.Message
                        });
                    }
                }
            }
            // If the guard fails, the response comes back with an empty BusinessObjects list.
            return UpsertResponse;
        }
    }
}
