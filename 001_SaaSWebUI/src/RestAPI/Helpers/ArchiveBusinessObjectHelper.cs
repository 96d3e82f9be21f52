/*
 * Deletes one business object for the REST API. Both public delete methods go through
 * DeleteObjectInternal. It looks up the table metadata for the object type, queues a delete on an
 * ObjectTransaction using that table's reference and the given key, then passes the transaction to
 * IODataTransaction.ProcessData with the action "Delete". Dependencies come either from the shared
 * static Autofac container or from the constructor that takes them. Exceptions are caught and
 * logged, and they are reported through the status and exceptionReason of the returned response
 * instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Web;
using DataLayer;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using SaaS.WebUI.Hider.Common;
using SaaS.WebUI.RestAPI.Attributes;
using SaaS.WebUI.RestAPI.Container;
using SaaS.WebUI.RestAPI.Interfaces;
using SaaS.WebUI.Services;
using ServiceManager.EDM.Interfaces;
using ServiceManager.Logging;
using SaaS.WebUI.Extensions;
using Autofac;

namespace SaaS.WebUI.RestAPI.Helpers
{
    [RestAPINamespaceAttribute(Name = Flags.RestAPINameSpace)]
    public class ArchiveBusinessObjectHelper : IArchiveBusinessObjectInstance
    {
        /// <summary>
        /// Static, so one container serves every instance built through the parameterless
        /// constructor.
        /// </summary>
        public static IContainer container = IoCBuilder.GetContainer();
        IODataTransaction dataTransaction;
        ITableMetaDataProvider tableMetaDataProvider;
        public ArchiveBusinessObjectHelper()
        {
            dataTransaction = container.Resolve<IODataTransaction>();
            tableMetaDataProvider = container.Resolve<ITableMetaDataProvider>();
        }

        /// <summary>
        /// Lets callers supply both dependencies directly instead of resolving them from the static
        /// container.
        /// </summary>
        public ArchiveBusinessObjectHelper(IODataTransaction oDataTransaction, ITableMetaDataProvider tableMetaDataProvider)
        {
            dataTransaction = oDataTransaction;
            this.tableMetaDataProvider = tableMetaDataProvider;
        }

        public OBTATECIntegrationDeleteBOResponse DeleteObject(ISessionContext context, string objectType, string key)
        {          
            return DeleteObjectInternal(context, objectType, key);
        }

        /// <summary>
        /// Same as DeleteObject, except that the prompt values are set on the transaction before it
        /// is processed.
        /// </summary>
        public OBTATECIntegrationDeleteBOResponse DeleteObjectWithPromptData(ISessionContext context, string objectType, string key, List<PromptData> promptData)
        {
            return DeleteObjectInternal(context, objectType, key, promptData);
        }

        /// <summary>
        /// Nothing is deleted in three cases: context is null, key or objectType is blank, or no
        /// table metadata exists for objectType. The response then comes back with status left
        /// unset, so callers see neither Success nor Error.
        /// </summary>
        private OBTATECIntegrationDeleteBOResponse DeleteObjectInternal(ISessionContext context, string objectType, string key, List<PromptData> promptData = null)
        {            
            SaveAndActionResponse response = new SaveAndActionResponse();
            OBTATECIntegrationDeleteBOResponse deleteBoResponse = new OBTATECIntegrationDeleteBOResponse();

            if (context != null && !string.IsNullOrWhiteSpace(key) && !string.IsNullOrWhiteSpace(objectType))
            {
                ITableMetaData table = tableMetaDataProvider.GetTableMetaData(objectType, context);
                if (table != null)
                {
                    // The transaction is disposed when the block ends, whether ProcessData returns
                    // or throws.
                    using (var oTra = new ObjectTransaction(context))
                    {
                        try
                        {
                            ObjectCommandData commandData = new ObjectCommandData();
                            commandData.Fields = new List<ObjectCommandDataFieldValue>();
                            // The delete targets the table reference taken from metadata, not the
                            // objectType string the caller passed.
                            commandData.ObjectType = table.TableRef;
                            commandData.ObjectId = key;
                            oTra.AddDelete(commandData.ObjectType, commandData.ObjectId);

                            var attachmentConfiguration = context.ApplicationID().GetAttachmentsConfiguration();

                            if (attachmentConfiguration != null)
                            {
                                // Only the save types AmazonS3 and AzureBlob cause the attachment
                                // configuration to be passed to the transaction. Any other
                                // SaveType, or no configuration at all, leaves
                                // AttachmentsConfiguration untouched.
                                if (attachmentConfiguration.SaveType == "AmazonS3" || attachmentConfiguration.SaveType == "AzureBlob")
                                {
                                    oTra.AttachmentsConfiguration = attachmentConfiguration;                                    
                                }
                            }

                            if (promptData != null)
                            {
                                oTra.PromptParams = promptData;
                            }

                            dataTransaction.ProcessData(context, oTra, commandData, response, "Delete");
                            // Reached only when ProcessData returns without throwing.
                            deleteBoResponse.status = "Success";
                        }
                        catch (Exception ex)
                        {
                            // Any exception from building or processing the delete becomes an
                            // Error status carrying the exception message. It is also logged under
                            // APP-ODA-05000.
                            deleteBoResponse.status = "Error";
                            deleteBoResponse.exceptionReason = ex.Message;
                            LogAccess logger = new LogAccess();
                            logger.LogError("APP-ODA-05000", SubSystemID.ODATAAPI, new LoggingContext(context.ApplicationID()), ex, "ArchiveBusinessObjectHelper- Exception found at DeleteObject");
                        }

                    }
                }
            }
            return deleteBoResponse;
        }
    }
}
