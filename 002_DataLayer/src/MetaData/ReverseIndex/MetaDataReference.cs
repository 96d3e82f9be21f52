/*
 * Turns one reverse-index entry into readable text and decides whether the item it names still
 * counts as active. The entry holds the type and id of a metadata item that refers to another
 * item, and the point inside it where the reference sits. GetHumanReadableText loads the referring
 * item by reflection through GetReferringItem. It then switches on RefType to name that item, and
 * parses RefPoint with the two regexes at the end of the class to name the spot inside it. Quick
 * actions and workflows are checked against the workflow definition and workflow type tables
 * through GetActiveWFDetails, which IsActive also uses, and the first result of that query is kept
 * in wfDetails for the life of the instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Text.RegularExpressions;
using DataLayer.MetaData.ReverseIndex;
using DataLayer.StoredExpressions;
using MetaDataDefinition;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace DataLayer.MetaData.ReverseIndex
{
    public class MetaDataReference
    {
        /// <summary>
        /// Holds the result of the first GetActiveWFDetails query on this instance; null means no
        /// query has run yet, and a value whose DisplayName is null means the query ran and found
        /// no row.
        /// </summary>
        private WFDetails wfDetails = null;

        /// <summary>
        /// Location of the reference inside the referring item, usually in the form Section[Item]
        /// or Section[Item][Item]; it is also the fallback location text when no pattern below
        /// matches.
        /// </summary>
        public string RefPoint { get; set; }
        public string RefValue { get; set; }
        /// <summary>
        /// Name of the referring item's metadata type; it selects the switch branch in
        /// GetHumanReadableText and the type that GetReferringItem loads by reflection.
        /// </summary>
        public string RefType { get; set; }
        /// <summary>
        /// Id of the referring item, passed as the key to every metadata lookup and workflow query
        /// here.
        /// </summary>
        public string RefId { get; set; }

        public MetaDataReference(string refPoint, string refValue, string refType, string refId)
        {
            RefPoint = refPoint;
            RefValue = refValue;
            RefType = refType;
            RefId = refId;
        }

        /// <summary>
        /// Builds "&lt;what refers&gt;. Ref. found in: &lt;where&gt;", starting with RefPoint as
        /// the location and replacing it when a known section is recognised. defObjectType is the
        /// type of the item being referred to: when it is "TableMetaData", forms, lists and layouts
        /// are labelled with their table's DisplayName, and "Data" makes role window options return
        /// early. getTextForObjectMatching is supplied by the caller and produces the whole first
        /// part for object matching entries.
        /// </summary>
        public string GetHumanReadableText(
            MetaDataReverseIndexContext context,
            string defObjectType,
            Func<string, string, MetaDataReverseIndexContext, string> getTextForObjectMatching)
        {
            // Loaded for every RefType, including types whose branch ignores it; it is null when
            // no matching type is found, and the casts below rely on it being of the branch's
            // type.
            IReadOnlyMetaData referringItem = GetReferringItem(context);
            string objectBeingUpdated = null;
            string referenceLocation = RefPoint;

            switch (this.RefType)
            {
                case "TableMetaData":
                    ITableMetaData tableMd = (ITableMetaData)referringItem;
                    objectBeingUpdated = S._S("{0} \"{1}\"", "business object", tableMd.DisplayName);
                    // reRefPoint splits "Relationships[Owner]" into section "Relationships" and
                    // item "Owner"; the item is used as the key into Relationships or as the field
                    // name.
                    var tableMdRefPoint = reRefPoint.Match(this.RefPoint);
                    if (tableMdRefPoint.Success)
                    {
                        string refSection = tableMdRefPoint.Groups[1].Value;
                        string refItem = tableMdRefPoint.Groups[2].Value;

                        if (refSection == "Relationships")
                        {
                            var relationship = tableMd.Relationships[refItem];
                            referenceLocation = S._S("relationship \"{0}\"", relationship.DesignerName);
                        }
                        else if (refSection == "CalculatedRules")
                        {
                            referenceLocation = S._S("calculation rule for field \"{0}\"", refItem);
                        }
                    }

                    break;

                case "RuleMetaData":
                    // Looks up the table by RefId, so for business rules the rule set and its
                    // business object share the same id.
                    ITableMetaData businessObjectMd = Meta.Readonly.Get<ITableMetaData>(this.RefId, context.Session, context.Connection);
                    objectBeingUpdated = S._S("{0} \"{1}\"", "business rules of business object", businessObjectMd.DisplayName);

                    var businessRuleRefPoint = reRefPoint.Match(this.RefPoint);
                    if (businessRuleRefPoint.Success)
                    {
                        string refSection = businessRuleRefPoint.Groups[1].Value;
                        string refItem = businessRuleRefPoint.Groups[2].Value;

                        if (refSection == "DefaultValues")
                        {
                            referenceLocation = S._S("initialization rule for field \"{0}\"", refItem);
                        }
                        else if (refSection == "BeforeSaveValues")
                        {
                            referenceLocation = S._S("before-save rule for field \"{0}\"", refItem);
                        }
                        else if (refSection == "AutoFill")
                        {
                            // The second pattern is needed because reRefPoint alone would capture
                            // "Status][Owner" as one item. For "AutoFill[Status][Owner]" group 2
                            // is "Status" and group 3 is "Owner", giving: editing rule for field
                            // "Owner" on update of field "Status".
                            var businessRule2RefPoint = reRefPoint2.Match(this.RefPoint);

                            if (businessRule2RefPoint.Success)
                            {
                                referenceLocation = S._S("editing rule for field \"{0}\" on update of field \"{1}\"",
                                    businessRule2RefPoint.Groups[3].Value, businessRule2RefPoint.Groups[2].Value);
                            }
                        }
                        else if (refSection == "ReadOnlyExpressions")
                        {
                            referenceLocation = S._S("read-only rule for field \"{0}\"", refItem);
                        }
                        else if (refSection == "RequiredExpressions")
                        {
                            referenceLocation = S._S("required rule for field \"{0}\"", refItem);
                        }
                        else if (refSection == "RegExValidationRules")
                        {
                            referenceLocation = S._S("regular expression validation rule for field \"{0}\"", refItem);
                        }
                        else if (refSection == "ValidationOnSave")
                        {
                            // The index in RefPoint is zero-based and is shown one-based, so
                            // "ValidationOnSave[0]" reads as validation rule 1; a non-numeric item
                            // keeps RefPoint as the location.
                            if (Int32.TryParse(refItem, out int ruleNumber))
                            {
                                referenceLocation = S._S("validation rule {0}", ruleNumber + 1);
                            }
                        }
                    }
                    else if (this.RefPoint.StartsWith("FinalStateRule"))
                    {
                        referenceLocation = S._S("final state rule");
                    }


                    break;

                case "SearchMetaData":
                    ISearchMetaData searchMd = (ISearchMetaData)referringItem;
                    // Saved searches are labelled with the table found through their ObjectId.
                    var mdTable = Meta.Readonly.Get<ITableMetaData>(searchMd.ObjectId, context.Session, context.Connection);

                    objectBeingUpdated = S._S("{0} \"{1}\" of business object \"{2}\"",
                        "saved search", searchMd.Name, mdTable.DisplayName);

                    break;

                case "FormMetaData":
                    IFormMetaData formMd = (IFormMetaData)referringItem;
                    var objDisplayNameForm = formMd.DisplayName;

                    // A form's own DisplayName is replaced by its table's DisplayName only when
                    // the referenced item is a table.
                    if (defObjectType == "TableMetaData")
                    {
                        objDisplayNameForm = Meta.Readonly.Get<ITableMetaData>(formMd.TableRef, context.Session, context.Connection).DisplayName;
                    }

                    objectBeingUpdated = S._S("{0} \"{1}\" of business object \"{2}\"",
                        "form", formMd.Name, objDisplayNameForm);

                    var formRefPoint = reRefPoint.Match(this.RefPoint);
                    if (formRefPoint.Success)
                    {
                        string refSection = formRefPoint.Groups[1].Value;
                        string refItem = formRefPoint.Groups[2].Value;

                        if (refSection == "Controls")
                        {
                            referenceLocation = S._S("control \"{0}\"", refItem);
                        }
                    }

                    break;

                case "GridMetaData":
                    IGridMetaData gridMd = (IGridMetaData)referringItem;
                    var objDisplayNameGrid = gridMd.DisplayName;

                    if (defObjectType == "TableMetaData")
                    {
                        objDisplayNameGrid = Meta.Readonly.Get<ITableMetaData>(gridMd.TableRef, context.Session, context.Connection).DisplayName;
                    }

                    objectBeingUpdated = S._S("{0} \"{1}\" of business object \"{2}\"",
                        "list", gridMd.Name, objDisplayNameGrid);

                    var gridRefPoint = reRefPoint.Match(this.RefPoint);
                    if (gridRefPoint.Success)
                    {
                        string refSection = gridRefPoint.Groups[1].Value;
                        string refItem = gridRefPoint.Groups[2].Value;

                        // The item is read as an index into Columns, so "Columns[2]" is labelled
                        // with the header of the third column; a non-numeric item keeps RefPoint.
                        if (refSection == "Columns" && Int32.TryParse(refItem, out int columnIndex))
                        {
                            referenceLocation = S._S("column with heading \"{0}\"", gridMd.Columns[columnIndex].Header);
                        }
                    }

                    break;

                case "LayoutMetaData":
                    ILayoutMetaData layoutMd = (ILayoutMetaData)referringItem;
                    // Unlike forms and lists, a layout starts from its Name, so without a table
                    // lookup both placeholders below show the same name.
                    var objDisplayNameLayout = layoutMd.Name;

                    if (defObjectType == "TableMetaData")
                    {
                        objDisplayNameLayout = Meta.Readonly.Get<ITableMetaData>(layoutMd.TableRef, context.Session, context.Connection).DisplayName;
                    }

                    objectBeingUpdated = S._S("{0} \"{1}\" of business object \"{2}\"",
                        "layout", layoutMd.Name, objDisplayNameLayout);

                    break;

                case "QuickActionMetaData":
                    IQuickActionMetaData quickActionMd = (IQuickActionMetaData)referringItem;
                    ITableMetaData table = Meta.Readonly.Get<ITableMetaData>(quickActionMd.TableRef, context.Session, context.Connection);
                    // The action type is put in front, for example an ActionType of X gives "X
                    // quick action".
                    string quickActionType = string.Format("{0} quick action", quickActionMd.ActionType);

                    // Matches active workflow definitions whose Details text contains this RefId
                    // anywhere, by wrapping the id in % for a LIKE search.
                    Expression<Func<Record, bool>> where =
                        r => r.tf["wd.IsActive"] == true &&
                        SQLFunctions.Like(r.tf["wd.Details"], "%" + this.RefId + "%");

                    // Only internal quick actions are looked up in workflows; if no active
                    // workflow matches, or the action is not internal, the description falls
                    // through to the business object text below.
                    if (quickActionMd.IsInternal)
                    {
                        WFDetails details = GetActiveWFDetails(context, where);

                        if (details != null) // Quick action only exists on active Workflow
                        {
                            objectBeingUpdated = S._S("{0} of Workflow \"{1}\" with object type \"{2}\"",
                                quickActionType, details.DisplayName, details.ObjectType);
                            break;
                        }
                    }

                    objectBeingUpdated = S._S("{0} \"{1}\" of business object \"{2}\"",
                        quickActionType, quickActionMd.Name, table.DisplayName);

                    break;

                case "Workflow":
                    // Matches the single active workflow definition whose RecId equals RefId.
                    Expression<Func<Record, bool>> whereWithRecId =
                        r => r.tf["wd.IsActive"] == true &&
                        r.tf["wd.RecId"] == this.RefId;

                    WFDetails wfDetails = GetActiveWFDetails(context, whereWithRecId);

                    if (wfDetails != null) // Records are assigned to only active Workflow
                    {
                        objectBeingUpdated = S._S(" Workflow \"{0}\" with object type \"{1}\"",
                            wfDetails.DisplayName, wfDetails.ObjectType);
                    }
                    else
                    {
                        // Without an active workflow the entry gets the same generic "object
                        // "Type[id]"" text as unknown types.
                        objectBeingUpdated = S._S("object \"{0}[{1}]\"", this.RefType, this.RefId);
                    }

                    break;


                case "RolePolicyMetaData":
                    IRolePolicyMetaData rolePolicyMd = (IRolePolicyMetaData)referringItem;
                    objectBeingUpdated = S._S("{0} \"{1}\"", "Role Policy", rolePolicyMd.RoleID);

                    var rolePolicyRefPoint = reRefPoint.Match(this.RefPoint);
                    if (rolePolicyRefPoint.Success)
                    {
                        string refSection = rolePolicyRefPoint.Groups[1].Value;
                        string refItem = rolePolicyRefPoint.Groups[2].Value;

                        if (refSection == "BusinessObjectRowConditions")
                        {
                            ITableMetaData objectToWhichPermIsRestricted = Meta.Readonly.Get<ITableMetaData>(refItem, context.Session, context.Connection);
                            referenceLocation = S._S("object permissions for object \"{0}\"",
                                objectToWhichPermIsRestricted.DisplayName);
                        }
                    }

                    break;
                case "RuleOverrideMetaData":
                    IRuleOverrideMetaData ruleOverride = (IRuleOverrideMetaData)referringItem;
                    ITableMetaData overriddenForm = Meta.Readonly.Get<ITableMetaData>(ruleOverride.TableRef, context.Session, context.Connection);
                    objectBeingUpdated = S._S("{0} \"{1}\" of business object \"{2}\"", "rule-override for form",
                        ruleOverride.OverrideKey, overriddenForm.DisplayName);
                    break;
                case "ValidationListDefinition":
                    IValidationListDefinition plMd = (IValidationListDefinition)referringItem;
                    objectBeingUpdated = S._S("{0} \"{1}\"", "Pick List", plMd.DisplayName);
                    break;
                case "BusinessRuleDef":
                    SaaS.ComponentConfigDefinition.BusinessRuleDef businessRuleDef = MetaDataReverseIndex.GetBusinessRuleDef(this.RefId, context);
                    ITableMetaData brDefTable = Meta.Readonly.Get<ITableMetaData>(businessRuleDef.TableRef, context.Session, context.Connection);
                    objectBeingUpdated = S._S("{0} \"{1}\" of business object \"{2}\"",
                      "triggered action", businessRuleDef.Name, brDefTable.DisplayName);
                    break;
                case "ObjectMatching":
                    objectBeingUpdated = getTextForObjectMatching(S._S("{0} \"{1}\" of business object \"{2}\""), this.RefId, context);
                    break;
                case "RoleWindowOptions":
                    var roleOptionsMd = (IRoleWindowOptions)referringItem;

                    // Fetch some data from the actual meta data object instead
                    var objectRecord = Meta.Readonly.Get<IRoleWindowOptions>(roleOptionsMd.Id, context.Session, context.Connection);

                    // For data references the whole result is returned here in a different shape,
                    // "role '<RoleID>' under : <RefPoint>", skipping the final sentence format.
                    if (defObjectType == "Data")
                    {
                        return S._S("role '{0}' under : {1}", objectRecord.RoleID, referenceLocation);
                    }

                    objectBeingUpdated = S._S("{0} \"{1}\"", "role", objectRecord.RoleID);
                    break;
                case "StoredExpressionMetaData":
                    // Loaded directly by RefId, and the first part is built from its expression
                    // reference rather than a display name.
                    var storedExpressionMd = Meta.Readonly.Get<IStoredExpressionMetaData>(this.RefId, context.Session, context.Connection);
                    objectBeingUpdated = S._S("stored expression '{0}'", storedExpressionMd.ToExpressionReference());
                    break;
                default:
                    // Any RefType without its own branch shows its type name and id, for example
                    // object "Foo[42]".
                    objectBeingUpdated = S._S("object \"{0}[{1}]\"", this.RefType, this.RefId);
                    break;
            }

            return S._S("{0}. Ref. found in: {1}", objectBeingUpdated, referenceLocation);
        }

        /// <summary>
        /// Finds the first type in the assembly of IReadOnlyMetaData whose simple name equals
        /// RefType and whose full name does not contain "DTO". It then calls the generic
        /// IMetaDataRegistry.Get method, closed over that type, on Meta.Readonly with RefId, the
        /// session and the connection. It returns null when no type matches or when the result is
        /// not an IReadOnlyMetaData.
        /// </summary>
        public IReadOnlyMetaData GetReferringItem(MetaDataReverseIndexContext context)
        {
            // Get meta data item that is referring to updated meta data item
            Type metaDataObjectType = typeof(IReadOnlyMetaData).Assembly.GetTypes().Where(t => t.Name == this.RefType && !t.FullName.Contains("DTO")).FirstOrDefault();
            if (metaDataObjectType == null) return null;

            return typeof(DataLayer.Revisions.R1.IMetaDataRegistry).GetMethod("Get").MakeGenericMethod(metaDataObjectType).Invoke(Meta.Readonly, new object[] { this.RefId, context.Session, context.Connection }) as IReadOnlyMetaData;
        }

        /// <summary>
        /// Returns true for a null context and for every RefType except internal quick actions and
        /// workflows. For those two it returns whether an active workflow definition matches, using
        /// the same filters as GetHumanReadableText, and therefore shares that method's cached
        /// result.
        /// </summary>
        public bool IsActive(MetaDataReverseIndexContext context)
        {
            if (context != null)
            {
                Expression<Func<Record, bool>> where = null;

                if (this.RefType == "QuickActionMetaData")
                {
                    // The quick action is loaded here, so a non-internal one leaves where null and
                    // counts as active.
                    IQuickActionMetaData quickActionMd = Meta.Readonly.Get<IQuickActionMetaData>(this.RefId, context.Session, context.Connection);

                    if (quickActionMd.IsInternal)
                    {
                        where =
                            r => r.tf["wd.IsActive"] == true &&
                            SQLFunctions.Like(r.tf["wd.Details"], "%" + this.RefId + "%");
                    }
                }
                else if (this.RefType == "Workflow")
                {
                    where =
                    r => r.tf["wd.IsActive"] == true &&
                    r.tf["wd.RecId"] == this.RefId;
                }

                if (where != null)
                {
                    WFDetails details = GetActiveWFDetails(context, where);
                    return details != null;
                }
            }

            return true;
        }

        /// <summary>
        /// Joins workflow definitions with their workflow type on the type link, filters with the
        /// given predicate and reads the type's DisplayName and ObjectType. The result is computed
        /// once per instance, so a later call returns the stored result and does not query again,
        /// whatever predicate it is given.
        /// </summary>
        private WFDetails GetActiveWFDetails(MetaDataReverseIndexContext context, Expression<Func<Record, bool>> where)
        {
            if (wfDetails == null)
            {
                // Starts with a record whose DisplayName is null, so that a query returning no
                // rows is remembered as "not found" and not repeated.
                wfDetails = new WFDetails
                {
                    DisplayName = null,
                    ObjectType = null
                };

                QuerySyntax.Table tWFD = new QuerySyntax.Table("Bradalin_def_workflow_definition", "wd");
                QuerySyntax.Table tWFT = new QuerySyntax.Table("Bradalin_def_workflow_type", "wt");
                // The query is built without a table map and runs on the context's connection; the
                // using block disposes it once the rows have been read.
                Query q = new Query((ObjectTableMap)null)
                {
                    Connection = context.Connection
                };

                using (q)
                {
                    q.AddTable(tWFD);
                    q.AddJoin("wd", tWFT, QueryJoinKind.Inner,
                        r => r.tf["wd.WorkflowTypeLink_RecID"] == r.tf["wt.RecId"]);
                    q.AddWhere(where);
                    
                    q.AddFields(
                        "wd.RecId",
                        "wd.IsActive",
                        "wt.DisplayName",
                        "wt.ObjectType");

                    // Each row overwrites the previous one, so with several matching definitions
                    // the last row read wins.
                    foreach (Record r in q)
                    {
                        wfDetails = new WFDetails
                        {
                            DisplayName = r.tf["wt.DisplayName"].FetchString(),
                            ObjectType = r.tf["wt.ObjectType"].FetchString()
                        };
                    }
                }
            }

            // A null DisplayName, either from the no-row marker or from a row whose type has no
            // display name, is reported as no active workflow.
            if (wfDetails.DisplayName != null)
            {
                return wfDetails;
            }

            return null;
        }

        /// <summary>
        /// Captures a word section, the text inside its first brackets and any trailing text with
        /// no whitespace; without the anchors a partial match could pass as a known section.
        /// </summary>
        private static readonly Regex reRefPoint = new Regex(@"^(\w*)\[(\S*)\](\S*)$");
        /// <summary>
        /// Captures a section followed by two bracketed items and a trailing part, as used for
        /// AutoFill rules.
        /// </summary>
        private static readonly Regex reRefPoint2 = new Regex(@"^(\w*)\[(\S*)\]\[(\S*)\](\S*)$");

    }
}
