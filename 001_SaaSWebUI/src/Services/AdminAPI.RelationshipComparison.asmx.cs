/*
 * Exposes admin web-service methods on the AdminAPI partial class that manage object-matching
 * definitions, JSON definitions, branding, attachment extensions, grid page sizes and SharePoint
 * checks, plus static helpers that compare relationship metadata. Most service methods first run
 * the session, admin-rights and, where metadata is written, metadata-change asserts, and only then
 * delegate to a controller or utility with the caller's SessionContext. The business-object check
 * runs the metadata Validator on a background thread and shares its state through fields that the
 * status and results methods read back, so clients call BeginCheckAllBusinessObjects and then
 * poll. The relationship comparers give either a similarity verdict (Compare) or a total ordering
 * (CompareMath) built from the string, object and expression-tree overloads.
 */
namespace SaaS.WebUI.Services {
    using DataLayer;
    using DataLayer.Expressions;
    using HEAT.BrandingSettings;
    using HEAT.Form.Core.Configurator;
    using HEAT.ObjectMatching.Controllers;
    using HEAT.ObjectMatching.Models;
    using HEAT.ServiceHelpers;
    using MetaDataDefinition.Revisions.R1;
    using MetaDataDefinition.Revisions.R1.ReadOnly;
    using global::Models.AdminUI.JSONDefs;
    using Newtonsoft.Json;
    using SaaS.WebUI.AdminUI.Controllers;
    using SaaS.WebUI.Exceptions;
    using SaaS.WebUI.localization.src;
    using SaaS.WebUI.MetadataValidation;
    using SaaS.WebUI.Search;
    using SaaS.WebUI.src;
    using ServiceManager.HttpContextCore;
    using ServiceManager.Model.Common;
    using ServiceManager.Service.Common;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text.RegularExpressions;
    using System.Web;
    using System.Web.Configuration;
    using System.Web.Script.Serialization;
    using System.Web.Script.Services;
    using System.Web.Services;
    using ObjectMatchingController = HEAT.ObjectMatching.Controllers.ObjectMatchingController;

    public partial class AdminAPI : AdminUiWebService {

        /// <summary>
        /// Saves an object-matching definition once the three asserts pass; the controller receives
        /// the change-logger callback and the localization helper, so logging and localized
        /// messages happen inside the controller call.
        /// </summary>
        [WebMethod]
        public ObjectMatchingResponse UpdateObjectMathcing(HEAT.ObjectMatching.Models.ObjectMatching objectMatching) {
            this.SessionAssert();
            this.AdminRightsAssert();
            this.MetaDataChangeAssert();

            return ObjectMatchingController.UpdateObjectMatching(objectMatching, this.SessionContext, ObjectMatchingChangeLoggerHelper.UpdateObjectMatching, ObjectMatchingLocalizationHelper.Instance);
        }

        /// <summary>
        /// Deletes an object-matching definition by name. The transaction id is put into the
        /// session context before the controller call so that the delete logged through the
        /// supplied callback carries that id.
        /// </summary>
        [WebMethod]
        public void DeleteObjectMathcing(string name) {
            this.SessionAssert();
            this.AdminRightsAssert();
            this.MetaDataChangeAssert();

            ChangeLogger.SetTxIdInSessionContext(SessionContext);
            ObjectMatchingController.DeleteObjectMatching(name, this.SessionContext, ObjectMatchingChangeLoggerHelper.DeleteObjectMatching);
        }

        /// <summary>
        /// Checks name uniqueness for an object-matching definition; it only reads, so the
        /// metadata-change assert is not run.
        /// </summary>
        [WebMethod]
        public bool IsObjectMatchingNameUnique(string name) {
            this.SessionAssert();
            this.AdminRightsAssert();

            return ObjectMatchingController.IsNameUnique(name, this.SessionContext);
        }

        /// <summary>
        /// Writes a JSON definition through AdminUIController after storing the change-log
        /// transaction id in the session context.
        /// </summary>
        [WebMethod]
        public UpdateDefResponse UpdateJSONDef(JSONDefinitionData data) {
            this.SessionAssert();
            this.AdminRightsAssert();
            this.MetaDataChangeAssert();

            ChangeLogger.SetTxIdInSessionContext(SessionContext);
            return AdminUIController.UpdateJSONDef(data, this.SessionContext);
        }

        /// <summary>
        /// Starts the full metadata validation in the background and returns at once. The lock
        /// makes the check-and-set of the running state atomic, so two concurrent calls cannot both
        /// start a thread; a call made while a run is in progress returns without doing anything.
        /// </summary>
        [WebMethod(Description = "Check all business objects", EnableSession = false)]
        public void BeginCheckAllBusinessObjects() {
            this.SessionAssert();
            this.AdminRightsAssert();

            lock(lockingObject) {
                if(CheckAllBusinessObjectsState == CheckAllBusinessObjectsStateEnum.Running) {
                    return;
                }
                CheckAllBusinessObjectsState = CheckAllBusinessObjectsStateEnum.Running;
                StartProcessing = DateTime.Now;
                // The session context is read here, on the request thread, and the lambda captures
                // this local, so the background thread uses the same context after the request has
                // finished.
                var sessionContext = this.SessionContext;
                (new System.Threading.Thread(() => {
                    var validator = new Validator();
                    try {
                        // The validator checks each supported language pack id; the list is loaded
                        // before the run starts.
                        validator.Cultures = LocalizationController.GetSupportedLanguagePackIds(sessionContext);
                        // An empty string is passed as the second argument, so the run is not
                        // narrowed to one item by this call.
                        validator.RunValidator(sessionContext, string.Empty);
                    }
                    catch(Exception ex) {
                        // Failures are logged under the METADATA subsystem and not rethrown, since
                        // no caller waits on this thread.
                        new ServiceManager.Logging.LogAccess().LogError(ServiceManager.Logging.SubSystemID.METADATA, ServiceManager.Logging.LoggingContext.FromSessionContext(sessionContext), ex, "Error running metadata validator.");
                    }
                    finally {
                        // Runs on success and on failure, so the state always returns to
                        // NotRunning and a new run can start; the message logs gathered so far are
                        // published for CheckAllBusinessObjectsResults even when the run threw.
                        CheckAllBusinessObjectsState = CheckAllBusinessObjectsStateEnum.NotRunning;
                        messageLog = validator.MessageLogs;
                    }
            }))
                .Start();
            }
        }

        /// <summary>
        /// Returns the polling snapshot: the running state, the two progress values counter and
        /// count, and the start time set by BeginCheckAllBusinessObjects. It is serialized as an
        /// anonymous object.
        /// </summary>
        [WebMethod(Description = "Check all business objects", EnableSession = false)]
        public object CheckAllBusinessObjectsStatus() {
            return new { State = CheckAllBusinessObjectsState, Counter = counter, Count = count, StartProcessing = StartProcessing };
        }

        /// <summary>
        /// Returns the message logs published when the last run finished; during a run this is
        /// still the result of the previous run.
        /// </summary>
        [WebMethod(Description = "Check all business objects", EnableSession = false)]
        public List<MessageLog> CheckAllBusinessObjectsResults() {
            return messageLog;
        }

        /// <summary>
        /// Scans whereToSearch with the regex, whose first group is taken as a member name, and
        /// builds a text describing how a relationship tag is used. A match equal to toMember sets
        /// the found flag. Other matches are listed as restricting members in two cases, both only
        /// when toMember is empty: when the keyed relationship toTableRef+member+'.'+toTag exists
        /// and BusinessObjectCtrl.IsEqual finds it equal to toTableRef+'.'+toTag, or when that
        /// keyed relationship does not exist. bExactlyMatched reports whether toMember itself was
        /// matched.
        /// </summary>
        private static string match(Regex re, string toTableRef, string toMember, string toTag, Dictionary<string, IRelationshipMetaData> rels, string whereToSearch, ref bool bExactlyMatched) {
            bool bFound = false;
            List<string> listRestricted = new List<string>();
            for(Match m = re.Match(whereToSearch); m.Success; m = m.NextMatch()) {
                string from = m.Groups[1].Value;
                if(from == toMember) {
                    bFound = true;
                }
                else {
                    // Example: toTableRef "T", a captured member "M1" and toTag "tag" give the key
                    // "TM1.tag"; the unrestricted key is "T.tag".
                    if(rels.ContainsKey(toTableRef + from + '.' + toTag)) {
                        if(toMember == "" && rels.ContainsKey(toTableRef + '.' + toTag)) {
                            if(BusinessObjectCtrl.IsEqual(rels[toTableRef + '.' + toTag], rels[toTableRef + from + '.' + toTag])) {
                                listRestricted.Add(toTableRef + from);
                            }
                        }
                    }
                    else {
                        if(toMember == "") {
                            listRestricted.Add(toTableRef + from);
                        }
                    }
                }
            }
            // Output example: found plus restricted entries "TM1" and "TM2" give "is used, and is
            // used <b>restricting</b> to members: TM1, TM2". When nothing matched and nothing was
            // restricted, the result is an empty string.
            string result = "";
            if(bFound) {
                bExactlyMatched = true;
                result = "is used";
                if(listRestricted.Count > 0) {
                    result += ", and ";
                }
            }
            else {
                bExactlyMatched = false;
            }
            if(listRestricted.Count > 0) {
                bool bFirst = true;
                result += "is used <b>restricting</b> to members: ";
                foreach(string s in listRestricted) {
                    if(!bFirst) {
                        result += ", ";
                    }
                    else {
                        bFirst = false;
                    }
                    result += s;
                }
            }
            return result;
        }

        /// <summary>
        /// Classifies how two relationship definitions differ. Binding, either cardinality,
        /// implementation, foreign-key PK or FK fields, two non-empty differing category fields,
        /// link table, update fields and condition return different at once. A differing direction
        /// or required flag, or a category field set on only one side, lowers the result to
        /// mistakenlyDifferent and checking continues. When every structural check passes, a
        /// differing DesignerName returns samePurpose in place of the running result.
        /// </summary>
        public static CompareResult Compare(IRelationshipMetaData md1, IRelationshipMetaData md2) {
            CompareResult result = CompareResult.equal;
            if(md1.Direction != md2.Direction) {
                result = CompareResult.mistakenlyDifferent;
            }
            if(md1.Binding != md2.Binding) {
                return CompareResult.different;
            }
            if(md1.HereCardinality != md2.HereCardinality) {
                return CompareResult.different;
            }
            if(md1.ThereCardinality != md2.ThereCardinality) {
                return CompareResult.different;
            }
            if(md1.HereRequired != md2.HereRequired) {
                result = CompareResult.mistakenlyDifferent;
            }
            if(md1.ThereRequired != md2.ThereRequired) {
                result = CompareResult.mistakenlyDifferent;
            }
            if(md1.Implementation != md2.Implementation) {
                return CompareResult.different;
            }
            // A full-text index mismatch records different but does not return here; the remaining
            // checks still run.
            if(md1.FullTextSearchIndex != md2.FullTextSearchIndex) {
                result = CompareResult.different;
            }
            // Foreign-key relationships compare the key fields, and others compare only the link
            // table name; Implementation is already known to be equal on both sides.
            if(md1.Implementation == RelationshipImplementation.ForeignKey) {
                if((md1.ForeignKey == null && md2.ForeignKey != null) || (md1.ForeignKey != null && md2.ForeignKey == null)) {
                    return CompareResult.different;
                }
                else if(md1.ForeignKey != null && md2.ForeignKey != null) {
                    if(md1.ForeignKey.PKField != md2.ForeignKey.PKField) {
                        return CompareResult.different;
                    }
                    if(md1.ForeignKey.FKField != md2.ForeignKey.FKField) {
                        return CompareResult.different;
                    }
                    if(md1.ForeignKey.FKCategoryField != md2.ForeignKey.FKCategoryField) {
                        if(String.IsNullOrEmpty(md1.ForeignKey.FKCategoryField) || String.IsNullOrEmpty(md2.ForeignKey.FKCategoryField)) {
                            result = CompareResult.mistakenlyDifferent;
                        }
                        else {
                            return CompareResult.different;
                        }
                    }
                }
            }
            else {
                if(md1.LinkTableName != md2.LinkTableName) {
                    return CompareResult.different;
                }
            }
            // Null and empty UpdateFields lists count as the same here. Non-empty lists must match
            // pairwise by position, so the same entries in another order compare as different.
            if(md1.UpdateFields == null || md1.UpdateFields.Count == 0) {
                if(md2.UpdateFields != null && md2.UpdateFields.Count > 0) {
                    return CompareResult.different;
                }
            }
            else {
                if(md2.UpdateFields == null || md2.UpdateFields.Count == 0) {
                    return CompareResult.different;
                }
                if(md1.UpdateFields.Count != md2.UpdateFields.Count) {
                    return CompareResult.different;
                }
                for(int i = 0; i < md1.UpdateFields.Count; i++) {
                    IRelationshipUpdateFields f1 = md1.UpdateFields[i];
                    IRelationshipUpdateFields f2 = md2.UpdateFields[i];
                    if(f1.LeftField != f2.LeftField) {
                        return CompareResult.different;
                    }
                    if(f1.RightField != f2.RightField) {
                        return CompareResult.different;
                    }
                    // RightValue is compared with Equals; null on both sides counts as equal, and
                    // null on only one side is a difference.
                    if(f1.RightValue == null) {
                        if(f2.RightValue != null) {
                            return CompareResult.different;
                        }
                    }
                    else if(f2.RightValue == null || !f1.RightValue.Equals(f2.RightValue)) {
                        return CompareResult.different;
                    }
                }
            }
            // Conditions are compared through ExpressionUtils.ExpressionEquals, not through the
            // ordering Compare overloads below.
            if(!ExpressionUtils.ExpressionEquals(md1.Condition, md2.Condition)) {
                return CompareResult.different;
            }
            if(md1.DesignerName != md2.DesignerName) {
                return CompareResult.samePurpose;
            }
            return result;
        }

        /// <summary>
        /// Null-aware string ordering: null sorts before any string and two nulls are equal; two
        /// non-null strings use String.Compare with the current culture.
        /// </summary>
        private static int Compare(string s1, string s2) {
            if(s1 == null) {
                if(s2 == null) {
                    return 0;
                }
                return -1;
            }
            if(s2 == null) {
                return 1;
            }
            return String.Compare(s1, s2);
        }

        /// <summary>
        /// Same null ordering as the string overload, but non-null values are compared by their
        /// ToString text, so 10 sorts before 9 because "10" is compared with "9" as text.
        /// </summary>
        private static int Compare(object s1, object s2) {
            if(s1 == null) {
                if(s2 == null) {
                    return 0;
                }
                return -1;
            }
            if(s2 == null) {
                return 1;
            }
            return String.Compare(s1.ToString(), s2.ToString());
        }

        /// <summary>
        /// Orders two expression trees recursively: first by node kind, then by kind-specific
        /// content. Both nodes must be non-null, since Kind is read before any null check. An
        /// unrecognised kind throws ApplicationException.
        /// </summary>
        private static int Compare(IExpressionNode md1, IExpressionNode md2) {
            if(md1.Kind > md2.Kind) {
                return 1;
            }
            if(md1.Kind < md2.Kind) {
                return -1;
            }
            switch(md1.Kind) {
                // Constant values use the same null-first, ToString-based ordering as the object
                // overload.
                case ExpressionMetaData.NodeKind.Constant:
                    object v1 = ((ILiteralNode)md1).Value;
                    object v2 = ((ILiteralNode)md2).Value;
                    if(v1 == null) {
                        if(v2 == null) {
                            return 0;
                        }
                        return -1;
                    }
                    if(v2 == null) {
                        return 1;
                    }
                    return String.Compare(v1.ToString(), v2.ToString());
                // Field nodes are ordered by field index only; equal indexes fall through to
                // return 0.
                case ExpressionMetaData.NodeKind.Field:
                    if(((IFieldNode)md1).FieldIndex != ((IFieldNode)md2).FieldIndex) {
                        if(((IFieldNode)md1).FieldIndex > ((IFieldNode)md2).FieldIndex) {
                            return 1;
                        }
                        return -1;
                    }
                    break;
                case ExpressionMetaData.NodeKind.Unary:
                    if(((IUnaryNode)md1).Op != ((IUnaryNode)md2).Op) {
                        if(((IUnaryNode)md1).Op > ((IUnaryNode)md2).Op) {
                            return 1;
                        }
                        return -1;
                    }
                    return Compare(((IUnaryNode)md1).Arg, ((IUnaryNode)md2).Arg);
                // Binary nodes order by operator, then by the left subtree, and reach the right
                // subtree only when the left ones are equal.
                case ExpressionMetaData.NodeKind.Binary:
                    if(((IBinaryNode)md1).Op != ((IBinaryNode)md2).Op) {
                        if(((IBinaryNode)md1).Op > ((IBinaryNode)md2).Op) {
                            return 1;
                        }
                        return -1;
                    }
                    int result = Compare(((IBinaryNode)md1).Left, ((IBinaryNode)md2).Left);
                    if(result != 0) {
                        return result;
                    }
                    return Compare(((IBinaryNode)md1).Right, ((IBinaryNode)md2).Right);
                // Condition nodes compare the test, then the true branch, then the false branch,
                // stopping at the first difference.
                case ExpressionMetaData.NodeKind.Condition:
                    result = Compare(((IConditionNode)md1).Condition, ((IConditionNode)md2).Condition);
                    if(result != 0) {
                        return result;
                    }
                    result = Compare(((IConditionNode)md1).WhenTrue, ((IConditionNode)md2).WhenTrue);
                    if(result != 0) {
                        return result;
                    }
                    return Compare(((IConditionNode)md1).WhenFalse, ((IConditionNode)md2).WhenFalse);
                // Function nodes order by name, then by argument count, so a function with fewer
                // arguments sorts first, then argument by argument.
                case ExpressionMetaData.NodeKind.Function:
                    result = String.Compare(((IFunctionNode)md1).FunctionName, ((IFunctionNode)md2).FunctionName);
                    if(result != 0) {
                        return result;
                    }
                    if(((IFunctionNode)md1).Arguments.Count != ((IFunctionNode)md2).Arguments.Count) {
                        if(((IFunctionNode)md1).Arguments.Count > ((IFunctionNode)md2).Arguments.Count) {
                            return 1;
                        }
                        return -1;
                    }
                    for(int i = 0; i < ((IFunctionNode)md1).Arguments.Count; i++) {
                        result = Compare(((IFunctionNode)md1).Arguments[i], ((IFunctionNode)md2).Arguments[i]);
                        if(result != 0) {
                            return result;
                        }
                    }
                    break;
                // A placeholder node is ordered by its single argument.
                case ExpressionMetaData.NodeKind.PlaceHolder:
                    return Compare(((IPlaceHolderNode)md1).Argument, ((IPlaceHolderNode)md2).Argument);
                default:
                    throw new ApplicationException("Unknown expression type");
            }
            return 0;
        }

        /// <summary>
        /// Orders whole expressions: a null expression sorts first and two nulls are equal. A
        /// non-null expression with more field references sorts after one with fewer; equal counts
        /// compare the references pairwise, and only fully equal lists fall through to the tree
        /// comparison.
        /// </summary>
        public static int Compare(IExpressionMetaData md1, IExpressionMetaData md2) {
            if(md1 == null) {
                if(md2 != null) {
                    return -1;
                }
                return 0;
            }
            if(md2 == null) {
                return 1;
            }
            if(md1.FieldRefs.Count != md2.FieldRefs.Count) {
                if(md1.FieldRefs.Count > md2.FieldRefs.Count) {
                    return 1;
                }
                return -1;
            }
            for(int i = 0; i < md1.FieldRefs.Count; i++) {
                int result = String.Compare(md1.FieldRefs[i], md2.FieldRefs[i]);
                if(result != 0) {
                    return result;
                }
            }
            return Compare(md1.Tree, md2.Tree);
        }

        /// <summary>
        /// Gives a total ordering of relationship definitions that ignores Direction and
        /// DesignerName. It compares binding, cardinalities, required and full-text flags (false
        /// before true), implementation, key or link-table fields, update fields and finally the
        /// condition, returning the first non-zero result.
        /// </summary>
        public static int CompareMath(IRelationshipMetaData md1, IRelationshipMetaData md2) {
            if(md1.Binding > md2.Binding) {
                return 1;
            }
            if(md1.Binding < md2.Binding) {
                return -1;
            }
            if(md1.HereCardinality > md2.HereCardinality) {
                return 1;
            }
            if(md1.HereCardinality < md2.HereCardinality) {
                return -1;
            }
            if(md1.ThereCardinality > md2.ThereCardinality) {
                return 1;
            }
            if(md1.ThereCardinality < md2.ThereCardinality) {
                return -1;
            }
            if(md1.HereRequired) {
                if(!md2.HereRequired) {
                    return 1;
                }
            }
            else {
                if(md2.HereRequired) {
                    return -1;
                }
            }
            if(md1.ThereRequired) {
                if(!md2.ThereRequired) {
                    return 1;
                }
            }
            else {
                if(md2.ThereRequired) {
                    return -1;
                }
            }
            if(md1.FullTextSearchIndex) {
                if(!md2.FullTextSearchIndex) {
                    return 1;
                }
            }
            else {
                if(md2.FullTextSearchIndex) {
                    return -1;
                }
            }
            if(md1.Implementation > md2.Implementation) {
                return 1;
            }
            if(md1.Implementation < md2.Implementation) {
                return -1;
            }
            int result;
            // A null ForeignKey sorts before a non-null one; when both are null the field
            // comparisons are skipped.
            if(md1.Implementation == RelationshipImplementation.ForeignKey) {
                if(md1.ForeignKey == null) {
                    if(md2.ForeignKey != null) {
                        return -1;
                    }
                }
                else {
                    if(md2.ForeignKey == null) {
                        return 1;
                    }
                }
                if(md1.ForeignKey != null) {
                    result = Compare(md1.ForeignKey.PKField, md2.ForeignKey.PKField);
                    if(result != 0) {
                        return result;
                    }
                    result = Compare(md1.ForeignKey.FKField, md2.ForeignKey.FKField);
                    if(result != 0) {
                        return result;
                    }
                    // Category fields change the order only when both are non-empty and differ;
                    // when either is empty they are treated as equal, which matches Compare
                    // marking that case only as mistakenlyDifferent.
                    if(md1.ForeignKey.FKCategoryField != md2.ForeignKey.FKCategoryField && !String.IsNullOrEmpty(md1.ForeignKey.FKCategoryField) && !String.IsNullOrEmpty(md2.ForeignKey.FKCategoryField)) {
                        return String.Compare(md1.ForeignKey.FKCategoryField, md2.ForeignKey.FKCategoryField);
                    }
                }
            }
            else {
                result = Compare(md1.LinkTableName, md2.LinkTableName);
                if(result != 0) {
                    return result;
                }
            }
            // Unlike Compare, this ordering tells null from an empty list: null UpdateFields sort
            // before an empty list, and a longer list sorts after a shorter one.
            if(md1.UpdateFields == null) {
                if(md2.UpdateFields != null) {
                    return -1;
                }
            }
            else {
                if(md2.UpdateFields == null) {
                    return 1;
                }
                if(md1.UpdateFields.Count != md2.UpdateFields.Count) {
                    if(md1.UpdateFields.Count > md2.UpdateFields.Count) {
                        return 1;
                    }
                    return -1;
                }
                for(int i = 0; i < md1.UpdateFields.Count; i++) {
                    IRelationshipUpdateFields f1 = md1.UpdateFields[i];
                    IRelationshipUpdateFields f2 = md2.UpdateFields[i];
                    result = Compare(f1.LeftField, f2.LeftField);
                    if(result != 0) {
                        return result;
                    }
                    result = Compare(f1.RightField, f2.RightField);
                    if(result != 0) {
                        return result;
                    }
                    // RightValue goes through the object overload, so values are ordered by their
                    // ToString text.
                    result = Compare(f1.RightValue, f2.RightValue);
                    if(result != 0) {
                        return result;
                    }
                }
            }
            return Compare(md1.Condition, md2.Condition);
        }

        /// <summary>
        /// Returns the child search sources of a group object, keyed by string, as given by the
        /// object-matching controller.
        /// </summary>
        [WebMethod]
        public Dictionary<string,SearchSource> GetChildSourcesByGroupObject(string tableRef)
        {
            return ObjectMatchingController.GetChildSourcesByGroupObject(tableRef, this.SessionContext);
        }

        [WebMethod]
        public bool IsPartOfGroupObject(string tableRef)
        {
            return ObjectMatchingController.IsPartOfGroupObject(tableRef, this.SessionContext);
        }

        /// <summary>
        /// Reports a table as a group object only when the controller says so and the child
        /// business-object lookup for that table yields at least one entry; a group with no
        /// children is reported as false.
        /// </summary>
        [WebMethod]
        public bool IsGroupObject(string tableRef)
        {
            var isGroup = ObjectMatchingController.IsGroupObject(tableRef, this.SessionContext);

            if (isGroup && !GetChildBusinessObjectsFilterByNameAndParent(tableRef).Any())
            {
                return false;
            }

            return isGroup;
        }

        /// <summary>
        /// Fetches the client authentication key for the current application id from the central
        /// configuration service, after the session and admin-rights asserts.
        /// </summary>
        [WebMethod]
        public string GetClientAuthenticationKey () {
            this.SessionAssert();
            this.AdminRightsAssert();

            var clientAuthKey = ServiceFactory.GetService<CentralConfig.Contract.IConfigServiceAPI>().GetClientAuthenticationKey(this.SessionContext.ApplicationID());
            return clientAuthKey;
        }

        /// <summary>
        /// Returns every organizational unit as a pair of RecId and Name, sorted by Name. The
        /// records are read into a list inside the using block, so the whole result is built before
        /// the connection is disposed.
        /// </summary>
        [WebMethod]
        public List<string[]> GetOrgUnits() {
            this.SessionAssert();
            this.AdminRightsAssert();
            using(Connection connection = new Connection(this.SessionContext)) {
                Query query = new Query() {
                    Flds = { "RecId", "Name" },
                    Tbls = {
                        { "OrganizationalUnit" }
                    },
                    OrderBy = {
                        r => r.tf["Name"]
                    },
                    Connection = connection
                };

                var users = new List<string[]>();
                foreach(Record userRecord in query) {
                    // Both fields are cast to string, so a value of another type would make the
                    // cast throw.
                    users.Add(new[] { (string)userRecord.tf["RecId"], (string)userRecord.tf["Name"] });
                }
                return users;
            }
        }

        /// <summary>
        /// Reads the skin CSS name from the read-only branding options stored under the name
        /// "Default".
        /// </summary>
        [WebMethod]
        public string GetDefaultServiceDeskTheme() {
            return DataLayer.Meta.Readonly.Get<IBrandingOptions>("Default", SessionContext).SkinCssName;
        }

        /// <summary>
        /// Loads the writable "Default" branding options, replaces only the skin CSS name and
        /// writes the object back. The transaction id is set before the update, as in the other
        /// metadata writes here.
        /// </summary>
        [WebMethod]
        public void SaveDefaultServiceDeskTheme(string themeName) {
            AdminRightsAssert();
            MetaDataChangeAssert();
            ChangeLogger.SetTxIdInSessionContext(SessionContext);
            var defaultBrandingOptions = DataLayer.Meta.Writable.Get<BrandingOptions>("Default", SessionContext);
            defaultBrandingOptions.SkinCssName = themeName;
            DataLayer.Meta.Writable.Update(defaultBrandingOptions, SessionContext);
        }

        /// <summary>
        /// Returns the allowed attachment extensions projected into objects with a single name
        /// property, so the serialized result is an array of objects, not of plain strings.
        /// </summary>
        [WebMethod]
        public object LoadAllowedAttachExtensions(){
            var aec = new AttachExtensionsController(SessionContext);

            var allowedExtenstions = aec.LoadAllowedAttachExtensions();

            return allowedExtenstions.Select(ext => new{
                              name = ext
                          });
        } 

        /// <summary>
        /// Removes an allowed attachment extension. The metadata-change assert applies only when
        /// the read-only-mode setting says system settings are disabled; otherwise admin rights are
        /// enough.
        /// </summary>
        [WebMethod]
        public void RemoveAllowedAttachExtensions(string extenstion){
            AdminRightsAssert();
            if(ReadOnlySettings.disableSystemSettingsInROMode){
                MetaDataChangeAssert();
            }
            var aec = new AttachExtensionsController(SessionContext);
            ChangeLogger.SetTxIdInSessionContext(SessionContext);
            aec.RemoveAllowedAttachExtensions(extenstion, SessionContext);
        }

        /// <summary>
        /// Adds an allowed attachment extension under the same rights checks as the remove method,
        /// with the transaction id set before the change.
        /// </summary>
        [WebMethod]
        public void AddAllowedAttachExtensions(string extenstion){
            AdminRightsAssert();
            if(ReadOnlySettings.disableSystemSettingsInROMode){
                MetaDataChangeAssert();
            }
            var aec = new AttachExtensionsController(SessionContext);
            ChangeLogger.SetTxIdInSessionContext(SessionContext);
            aec.AddAllowedAttachExtensions(extenstion, SessionContext);
        }

        /// <summary>
        /// Stores the default grid page size. An ArgumentException from MetadataUtils is rethrown
        /// as UserInterfaceException that carries the processed message and keeps the original
        /// exception as inner exception.
        /// </summary>
        [WebMethod]
        public void SetDefaultGridPageSize(GridPageSizeSettings settings) {
            this.SessionAssert();
            this.AdminRightsAssert();
            try {
                MetadataUtils.SetDefaultGridPageSize(settings, SessionContext);
            }
            catch(ArgumentException ex) {
                throw new UserInterfaceException(S._E(ex.Message),ex);
            }
        }

        /// <summary>
        /// Removes users' stored grid options through MetadataUtils after the session and
        /// admin-rights asserts.
        /// </summary>
        [WebMethod]
        public void RemoveGridsUserOptions() {
            this.SessionAssert();
            this.AdminRightsAssert();
            MetadataUtils.RemoveGridsUserOptions(SessionContext);
        }


        /// <summary>
        /// Returns the default grid page size settings under the same checks as the setter.
        /// </summary>
        [WebMethod]
        public GridPageSizeSettings GetDefaultGridPageSize() {
            this.SessionAssert();
            this.AdminRightsAssert();
            return MetadataUtils.GetDefaultGridPageSize(SessionContext);
        }
        
        /// <summary>
        /// Returns the tenant certificate status text for the current application id from the
        /// central configuration service.
        /// </summary>
        [WebMethod]
        public string GetTenantCertificateStatus() {
         var status =   ServiceFactory.GetService<CentralConfig.Contract.IConfigServiceAPI>().GetTenantCertificateStatus(this.SessionContext.ApplicationID());
            return status;
        }

        /// <summary>
        /// Checks a SharePoint search endpoint. It throws outside Windows authentication, and it
        /// throws again when the service is unavailable, so a call that returns always returns
        /// true. The search object is disposed when the using block ends.
        /// </summary>
        [WebMethod]
        public bool IsSharepointSearchServiceAvailiable(string sharepointUrl, SaaS.WebUI.Search.SharePointSearch.AuthentificationParameters parameters) {
            if(!Global.WindowsAuthentication) {
                throw new Exception("SharePoint search service is not availiable in non-windows authentification mode");
            }

            using (var sharePointSearch = new SharePointSearch()) {
                var result = sharePointSearch.IsServiceAvailable(sharepointUrl, parameters);
                if (!result)
                {
                    throw new Exception("SharePoint search service is not availiable");
                }

                return result;
            }
        }

        /// <summary>
        /// Returns a one-entry list whose array holds a web part name, a description and a relative
        /// path to its package file.
        /// </summary>
        [WebMethod(Description = "Return list of groups of api keys", EnableSession = false)]
        public List<string[]> GetSharepointWebParts()
        {
            this.SessionAssert();
            this.AdminRightsAssert();

            List<string[]> wpList = new List<string[]>();
            wpList.Add(new string[] { "MyItems", "Download MyItems sharepoint Web Part in order to be able to manage items form your own corporate web site", "FRS/MyItemsWebPart/BrideRaMyItems.wsp" });

            return wpList;
        }
        
    }


}
