using DataLayer;
using static DataLayer.DbMaintenance.DBMaintain;
using DataLayer.MetaData.ReverseIndex;
using DataLayer.ObjectLayer.Read;
using DataLayer.ObjectLayer.Read.ObjectToTable;
using DataLayer.ObjectLayer.Write;
using DataLayer.ObjectLayer.Write.tableToObject;
using DataLayer.StoredExpressions;
using HEAT.Form;
using HEAT.ObjectMatching.Controllers;
using HEAT.ObjectMatching.Models;
using MetaDataDefinition.Extensions;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using SaaS.WebUI.Context;
using SaaS.WebUI.Search;
using SaaS.WebUI.localization.src;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace SaaS.WebUI.AdminUI.Controllers {


    public class ValidateOnSave2 : IValidateOnSave2{
        private readonly ISessionContext _context;
        private readonly IConnection _connection;
        private SyncResult _result;

        public ValidateOnSave2(ISessionContext ctx, IConnection conn) : this(ctx, conn, new SyncResult()) { }

        public ValidateOnSave2(ISessionContext ctx, IConnection conn, SyncResult rslt){
            _context = ctx;
            _connection = conn;
            _result = rslt;
        }

        /// <summary>
        /// Perform the check for references to removed items.
        /// 
        /// This implementation leverages the Reverse Index.
        /// </summary>

        public void CheckReferencesInRelatedTables(ITableMetaData tableMeta, HashSet<string> removedFields, Dictionary<string, string> removedRelationships){

            var reverseIdxCtxt = new MetaDataReverseIndexContext(_context, _connection);

            //If our index is not populated, then we fall back to the older implementation which
            //scans all tables and does a tiny bit of parsing.
            if (!MetaDataReverseIndex.IsPopulated(reverseIdxCtxt)){
                
                var oldImplementation =  new ValidateOnSave(_context, _connection, _result);
                oldImplementation.CheckReferencesInRelatedTables(tableMeta, removedFields, removedRelationships);
                
                return;
            }

            foreach (var fieldName in removedFields){
                //Field [fieldName] referenced in [Ref.GetHumanReadableText]
                var fieldDefPoint = MetaDataReverseIndex.BuildFieldDefPoint(tableMeta.TableRef, fieldName, null, reverseIdxCtxt);
                var refList = MetaDataReverseIndex.FindReferences(fieldDefPoint, reverseIdxCtxt);
                if (refList != null){
                    foreach (var reference in refList){
                        //We only want to check active references
                        if (reference.IsActive(reverseIdxCtxt)){
                            string errString = S._S("Field {0} referenced in {1}", fieldName, reference.GetHumanReadableText(reverseIdxCtxt, "TableMetaData", ObjectMatchingController.GetObjectMatchingText));

                            //We don't want duplicates of errors 
                            if (!_result.Errors.Contains(errString)){
                                _result.AddError(errString);
                            }
                        }
                    }
                }
            }

            foreach (var pair in removedRelationships){

                var relTokens = pair.Key.Split('.');
                var relDefPoint = MetaDataReverseIndex.BuildRelationshipDefPoint(tableMeta.TableRef, relTokens[0], relTokens[1], null, reverseIdxCtxt);

                var refList = MetaDataReverseIndex.FindReferences(relDefPoint, reverseIdxCtxt);
                if (refList != null){
                    foreach (var reference in refList){
                        //We only want to check active references
                        if (reference.IsActive(reverseIdxCtxt)){
                            _result.AddError(S._S("Relationship {0} referenced in {1}", pair.Key, reference.GetHumanReadableText(reverseIdxCtxt, "TableMetaData", ObjectMatchingController.GetObjectMatchingText)));
                        }
                    }
                }
            }

            var request = ContextConverter.Convert(HttpContext.Current)?.Request;

            var allObjectMatchings = ObjectMatchingController.GetAllObjectMatchings(_context, ObjectMatchingChangeLoggerHelper.UpdateObjectMatching,
                ObjectMatchingLocalizationHelper.Instance, request);

            if (allObjectMatchings != null){
                foreach (ObjectMatching match in allObjectMatchings){
                    if (match.TableRef == tableMeta.TableRef && match.SearchSources != null){
                        foreach (SearchSource source in match.SearchSources){
                            var srcConfig = source.SourceConfig;
                            if (srcConfig != null && srcConfig.Buttons.Count > 0){
                                for (int counter = 0; counter < srcConfig.Buttons.Count; counter++){
                                    var btn = srcConfig.Buttons[counter];
                                    if (!string.IsNullOrEmpty(btn.LinkRelationship)){
                                        if (removedRelationships.ContainsKey(btn.LinkRelationship)){
                                            // Relationship {0} is referenced in Object Matching {1}
                                            _result.AddError($"Relationship {btn.LinkRelationship} referenced in Object Matching {match.Name}");
                                        }
                                    }
                                }
                            }
                        }

                    }
                }
            }
        }

        /// <summary>
        /// Validate that we can remove the specified stored Expression without actually removing it.
        /// This includes ensuring there are no references to it from anywhere else.
        /// 
        /// This implementation leverages the reverse index
        /// </summary>

        public SyncResult CheckForStoredExpressionReferences(IStoredExpressionMetaData storedExpression){
            IConnection localConn = _connection ?? new Connection(_context);
            var result = new SyncResult{Ok = true};
            try{

                var reverseIdxCtxt = new MetaDataReverseIndexContext(_context, localConn);

                var exprDefPoint = storedExpression.ToMetaDataDefPoint();

                var refList = MetaDataReverseIndex.FindReferences(exprDefPoint, reverseIdxCtxt);

                if (refList == null){
                    return result;
                }

                foreach (var reference in refList){
                    if (reference.IsActive(reverseIdxCtxt)){   // We should never have inactive references
                        string errString = S._S("Stored Expression {0} referenced in {1}", storedExpression.ToExpressionReference(), reference.GetHumanReadableText(reverseIdxCtxt,
                            "TableMetaData", ObjectMatchingController.GetObjectMatchingText));
                        result.AddSingleError(errString);
                    }
                }

                return result;
            }
            finally{
                if (_connection == null){
                    localConn.Close();
                }
            }
        }

        /// <summary>
        /// Validate that we can remove the specified stored Value without actually removing it.
        /// This includes ensuring there are no references to it from anywhere else.
        /// 
        /// This implementation leverages the reverse index
        /// </summary>

        public SyncResult CheckForStoredValueReferences(string storedValueName){

            var errors = new SyncResult { Ok = true };

            var defPoint = MetaDataReverseIndex.BuildStoredValueDefPoint(storedValueName);

            var reverseIdxCtxt = new MetaDataReverseIndexContext(_context, _connection);

            var refList = MetaDataReverseIndex.FindReferences(defPoint, reverseIdxCtxt);

            if (refList == null){
                return errors;
            }

            foreach (var reference in refList){
                if (reference.IsActive(reverseIdxCtxt)){   // We should never have inactive references
                    string errString = S._S("Stored Value {0} referenced in {1}", storedValueName, reference.GetHumanReadableText(reverseIdxCtxt, 
                        "TableMetaData", ObjectMatchingController.GetObjectMatchingText));
                    errors.AddSingleError(errString);
                }
            }

            return errors;

        }

        /// <summary>
        /// This will ensure that we will not delete metadata elements that are referenced in Data.
        /// This is done by comparing the references in the definition to the Reference table.
        /// </summary>
        public void CheckMetadataRefs(Dictionary<string, SaveDataItem> data){
            if (data.Count == 0){
                return;
            }

            var metaDataObject = data.Values.First();

            //We only support workspaces right now.
            if (metaDataObject.objectType != "Bradalin_data_workspace#"){
                return;
            }

            var reverseIdxCtxt = new MetaDataReverseIndexContext(_context, _connection);

            if (!MetaDataReverseIndex.IsPopulated(reverseIdxCtxt)){
                return;
            }

            var defPoint = MetaDataReverseIndex.BuildWorkspaceDataDefPoint(metaDataObject.objectId, reverseIdxCtxt);

            var refList = MetaDataReverseIndex.FindReferences(defPoint, reverseIdxCtxt);

            if (refList != null){

                var sb = new System.Text.StringBuilder();

                sb.AppendLine(S._S("Data is referenced in "));

                int count = 0;

                foreach (var reference in refList){
                    //Prevent spam output
                    if (count == 5){
                        break;
                    }
                    sb.AppendLine(S._S("\r\n{0}", reference.GetHumanReadableText(reverseIdxCtxt, "Data", ObjectMatchingController.GetObjectMatchingText)));
                    count++;
                }

                //If we have allot of references to a given piece of Data, don't litter our page with a bazillion messages.
                if (refList.Count() > 5){
                    sb.AppendLine(S._S("\r\n and {0} more references", (refList.Count() - 5)));
                }

                _result.AddError(sb.ToString());

            }
        }


        /// <summary>
        /// Validate that we can remove the specified stored Prompt without actually removing it.
        /// This includes ensuring there are no references to it from anywhere else.
        /// 
        /// This implementation leverages the reverse index
        /// </summary>

        public SyncResult CheckForStoredPromptReferences(string storedPromptName){

            var errors = new SyncResult { Ok = true };

            var defPoint = MetaDataReverseIndex.BuildStoredPromptDefPoint(storedPromptName);

            var reverseIdxCtxt = new MetaDataReverseIndexContext(_context, _connection);

            var refList = MetaDataReverseIndex.FindReferences(defPoint, reverseIdxCtxt);

            if (refList == null){
                return errors;
            }

            foreach (var reference in refList){
                if (reference.IsActive(reverseIdxCtxt)){   // We should never have inactive references
                    var errString = S._S("Stored Prompt {0} referenced in {1}", storedPromptName, reference.GetHumanReadableText(reverseIdxCtxt, "TableMetaData", ObjectMatchingController.GetObjectMatchingText));
                    errors.AddSingleError(errString);
                }
            }

            return errors;
        }
    }
}
