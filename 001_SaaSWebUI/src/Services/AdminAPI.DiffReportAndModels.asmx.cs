/*
 * Compares one relationship definition against mirror, optionally copies differing values across,
 * and renders the findings as HTML tables, alongside several small data holders used by the admin
 * service. ReportDiff works on fields that the Differences part in the companion file loads: rmd1
 * is the source relationship and mirror is the counterpart obtained through
 * BusinessObjectCtrl.MirrorRelation. Each difference lands in the inherited diffs list; in apply
 * mode an action text is attached to its latest entry, and bChange1 or bChange2 records which side
 * now needs saving by ApplyChanges. report renders the same list as a plain three-column table
 * without actions.
 */
#region Using Directives

using SaaS.UnoAuth.Infrastructure;
using SaaS.WebUI;
using SaaS.WebUI.MVC;
using SaaS.WebUI.MVC.Controllers;
using SaaS.WebUI.MVC.DirectControllers;
using SaaS.WebUI.ObjectWorkspace;
using SaaS.WebUI.Security;
using SaaS.WebUI.Support;
using ServiceManager.Authentication.Sso.Contract.Models;
using ServiceManager.ActionShared;
using ServiceManager.CentralConfig.Contract.Models;
using DataLayer;
using DataLayer.AttachmentUtil;
using DataLayer.Business.AvailableActions;
using DataLayer.Business.AvailableTransitions;
using DataLayer.Business.UIPlugin;
using DataLayer.Business.Validation;
using DataLayer.Dynamic;
using DataLayer.Expressions;
using static DataLayer.ExpressionStatus;
using DataLayer.ExternalDependencies;
using DataLayer.Features;
using DataLayer.FieldValidation;
using DataLayer.ForeignKey;
using DataLayer.ForeignKey.Search;
using DataLayer.Html;
using DataLayer.Localization;
using DataLayer.MasterFull;
using DataLayer.MasterFull.Facet;
using DataLayer.Modularization;
using DataLayer.Repositories;
using DataLayer.Rules;
using DataLayer.ScriptBuilder;
using DataLayer.SQL;
using DataLayer.SQLServer;
using static DataLayer.StoredProcedure;
using DataLayer.Validator;
using DataLayer.ValueTypes;
using DataLayer.ValueTypes.Picklist;
using DataLayer.Visitor;
using HEAT.Form;
using HEAT.SecurityRoles;
using HEAT.ValidationList.Models;
using HEAT.WorkspaceTabs;
using IdentityServer3.Core;
using IdentityServer3.Core.Configuration;
using IdentityServer3.Core.Services.Default;
using MetaDataDefinition.Base;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using Microsoft.AspNetCore.Http;
using Microsoft.Win32;
using Ninject;
using Ninject.Web;
using Owin;
using SaaS.Shared;
using SaaS.Shared.Contracts;
using SaaS.Shared.SelectableTree;
using SaaS.Shared.Services;
using SaaS.UnoAuth.Infrastructure.Expectations;
using SaaS.UnoAuth.Middleware.Models;
using SaaS.UnoAuth.Middleware.Security;
using ServiceManager.Cache;
using ServiceManager.DataLayer;
using ServiceManager.Localization.Infrastructure;
using ServiceManager.Logging;
using ServiceManager.Platform.Shared.Checksum;
using ServiceManager.Platform.Shared.Extensions;
using ServiceManager.Telemetry;
using ServiceManager.XSLBuilder;
using SpreadsheetGear;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.ServiceModel;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Http;
using System.Web.Hosting;
using System.Web.Optimization;
using System.Web.Script.Services;
using System.Web.Script.Serialization;
using System.Web.Security;
using System.Web.Services;
using System.Web.SessionState;
using System.Web.UI.HtmlControls;
using TableMetaData = MetaDataDefinition.Revisions.R1.TableMetaData;
using DSObjectData = DataLayer.DSObjectData;
using Thread = System.Threading.Thread;
using AttachmentUtil = DataLayer.AttachmentUtil;

#endregion

namespace SaaS.WebUI.Services
{
    /// <summary>
    /// Represents an API that is provided for Administration
    /// </summary>
    public partial class AdminAPI : AdminUiWebService
    {
        /// <summary>
        /// Class for handling differences in metadata files.  Diffs are reported in the list by adding a row to a HTML table
        /// </summary>
        public partial class Differences : DifferencesCore
        {
            /// <summary>
            /// Walks the relationship properties in a fixed order, comparing rmd1 with mirror. With
            /// bApply false it only records differences; with bApply true it also writes the rmd1
            /// value into mirror and sets bChange2, except for FKCategoryField and Condition, which
            /// can flow back into rmd1 and set bChange1. If diffs holds no entries, rpt is left
            /// untouched; otherwise exactly one HTML table string is appended.
            /// </summary>
            private void ReportDiff(List<string> rpt, bool bApply)
            {
                // compareProp runs first and records the difference even in report mode, and only
                // then does bApply decide whether to copy; the action text is set on diffs.Last(),
                // so this relies on compareProp having just appended the entry for this property.
                if ((!compareProp("DesignerName", rmd1, mirror)) && bApply)
                {
                    mirror.DesignerName = rmd1.DesignerName;
                    bChange2 = true;
                    var v = diffs.Last();
                    v.Value.action = string.Format(CultureInfo.InvariantCulture, "set to {0}", rmd1.DesignerName);
                }

                if ((!compareProp("Direction", rmd1, mirror)) && bApply)
                {
                    mirror.Direction = rmd1.Direction;
                    bChange2 = true;
                    var v = diffs.Last();
                    v.Value.action = string.Format(CultureInfo.InvariantCulture, "set to {0}", rmd1.Direction);
                }

                if ((!compareProp("Binding", rmd1, mirror)) && bApply)
                {
                    mirror.Binding = rmd1.Binding;
                    bChange2 = true;
                    var v = diffs.Last();
                    v.Value.action = string.Format(CultureInfo.InvariantCulture, "set to {0}", rmd1.Binding);
                }

                // Here and There values are compared field for field between rmd1 and mirror;
                // before mirror is stored in the second table, ApplyChanges passes it through
                // BusinessObjectCtrl.MirrorRelation again.
                if ((!compareProp("HereRequired", rmd1, mirror)) && bApply)
                {
                    mirror.HereRequired = rmd1.HereRequired;
                    bChange2 = true;
                    var v = diffs.Last();
                    v.Value.action = string.Format(CultureInfo.InvariantCulture, "set to {0}", rmd1.HereRequired);
                }

                if ((!compareProp("ThereRequired", rmd1, mirror)) && bApply)
                {
                    mirror.ThereRequired = rmd1.ThereRequired;
                    bChange2 = true;
                    var v = diffs.Last();
                    v.Value.action = string.Format(CultureInfo.InvariantCulture, "set to {0}", rmd1.ThereRequired);
                }

                if ((!compareProp("HereCardinality", rmd1, mirror)) && bApply)
                {
                    mirror.HereCardinality = rmd1.HereCardinality;
                    bChange2 = true;
                    var v = diffs.Last();
                    v.Value.action = string.Format(CultureInfo.InvariantCulture, "set to {0}", rmd1.HereCardinality);
                }

                if ((!compareProp("ThereCardinality", rmd1, mirror)) && bApply)
                {
                    mirror.ThereCardinality = rmd1.ThereCardinality;
                    bChange2 = true;
                    var v = diffs.Last();
                    v.Value.action = string.Format(CultureInfo.InvariantCulture, "set to {0}", rmd1.ThereCardinality);
                }

                if ((!compareProp("FullTextSearchIndex", rmd1, mirror)) && bApply)
                {
                    mirror.FullTextSearchIndex = rmd1.FullTextSearchIndex;
                    bChange2 = true;
                    var v = diffs.Last();
                    v.Value.action = string.Format(CultureInfo.InvariantCulture, "set to {0}", rmd1.FullTextSearchIndex);
                }
                // Foreign-key columns are compared when either side uses a foreign key. A side
                // that is not a foreign key, or has no ForeignKey object, is compared as an
                // all-null ForeignKeyFields, so a relationship that is a link table on one side
                // shows each key field as null against the other side's value.
                if (rmd1.Implementation == RelationshipImplementation.ForeignKey || mirror.Implementation == RelationshipImplementation.ForeignKey)
                {
                    // When present, r1 and r2 are the live ForeignKey objects, so applying writes
                    // straight into mirror.ForeignKey; only freshly built objects need attaching
                    // further down.
                    var r1 = (rmd1.Implementation == RelationshipImplementation.ForeignKey) ? rmd1.ForeignKey ?? new ForeignKeyFields() { FKCategoryField = null, FKField = null, PKField = null } : new ForeignKeyFields() { FKCategoryField = null, FKField = null, PKField = null };
                    var r2 = (mirror.Implementation == RelationshipImplementation.ForeignKey) ? mirror.ForeignKey ?? new ForeignKeyFields() { FKCategoryField = null, FKField = null, PKField = null } : new ForeignKeyFields() { FKCategoryField = null, FKField = null, PKField = null };

                    if ((!compareProp("PKField", r1, r2)) && bApply)
                    {
                        r2.PKField = r1.PKField;
                        bChange2 = true;
                        var v = diffs.Last();
                        v.Value.action = string.Format(CultureInfo.InvariantCulture, "set to {0}", nvl(r1.PKField));
                    }

                    if ((!compareProp("FKField", r1, r2)) && bApply)
                    {
                        r2.FKField = r1.FKField;
                        bChange2 = true;
                        var v = diffs.Last();
                        v.Value.action = string.Format(CultureInfo.InvariantCulture, "set to {0}", nvl(r1.FKField));
                    }

                    if ((!compareProp("FKCategoryField", r1, r2)) && bApply)
                    {

                        // FKCategoryField is the one key field that can flow back: if rmd1 is a
                        // foreign key without a category and the mirror has one, the mirror's
                        // category is copied into rmd1 and bChange1 is set, instead of the
                        // mirror's value being cleared. Example: r1 null, r2 'CatRef' gives
                        // rmd1.ForeignKey.FKCategoryField 'CatRef'. In every other case the rmd1
                        // value, even null, overwrites the mirror's.
                        if (r1.FKCategoryField == null && rmd1.Implementation == RelationshipImplementation.ForeignKey && r2.FKCategoryField != null)
                        {
                            r1.FKCategoryField = r2.FKCategoryField;
                            // r1 may be a newly built object when rmd1.ForeignKey was null, so it
                            // is attached to rmd1 to keep the copied category.
                            rmd1.ForeignKey = r1;
                            bChange1 = true;
                            var v = diffs.Last();
                            v.Value.action = string.Format(CultureInfo.InvariantCulture, "set to {0}", nvl(r2.FKCategoryField));
                        }
                        else
                        {
                            r2.FKCategoryField = r1.FKCategoryField;
                            bChange2 = true;
                            var v = diffs.Last();
                            v.Value.action = string.Format(CultureInfo.InvariantCulture, "set to {0}", nvl(r1.FKCategoryField));
                        }
                    }

                    // Attaches r2 to the mirror so values copied into a freshly built
                    // ForeignKeyFields are kept. This runs on every apply where rmd1 is a foreign
                    // key, even with no key differences, and is skipped when only the mirror is a
                    // foreign key.
                    if (rmd1.Implementation == RelationshipImplementation.ForeignKey && bApply)
                    {
                        mirror.ForeignKey = r2;
                    }
                }

                // A side that is not a link table contributes null, so applying when only the
                // mirror uses a link table sets mirror.LinkTableName to null. compare takes the
                // two string values directly, since they are not members of a common object.
                if (rmd1.Implementation == RelationshipImplementation.LinkTable || mirror.Implementation == RelationshipImplementation.LinkTable)
                {
                    var r1 = (rmd1.Implementation == RelationshipImplementation.LinkTable) ? rmd1.LinkTableName : null;
                    var r2 = (mirror.Implementation == RelationshipImplementation.LinkTable) ? mirror.LinkTableName : null;

                    if ((!compare("LinkTableName", r1, r2)) && bApply)
                    {
                        mirror.LinkTableName = r1;
                        bChange2 = true;
                        var v = diffs.Last();
                        v.Value.action = string.Format(CultureInfo.InvariantCulture, "set to {0}", nvl(r1));
                    }
                }

                // Implementation is compared after the foreign-key and link-table blocks, so those
                // blocks pick their values from each side's original implementation; copying it
                // earlier would make the mirror's fields be read under rmd1's implementation.
                if ((!compareProp("Implementation", rmd1, mirror)) && bApply)
                {
                    mirror.Implementation = rmd1.Implementation;
                    bChange2 = true;
                    var v = diffs.Last();
                    v.Value.action = string.Format(CultureInfo.InvariantCulture, "set to {0}", rmd1.Implementation);
                }

                // UpdateFields are matched by position, not by field name. A side whose list is
                // null is compared as an empty list.
                if (rmd1.UpdateFields != null || mirror.UpdateFields != null)
                {
                    List<RelationshipUpdateFields> relationshipFields = rmd1.UpdateFields == null ? new List<RelationshipUpdateFields>() : rmd1.UpdateFields;
                    List<RelationshipUpdateFields> relationshipFieldsMirror = mirror.UpdateFields == null ? new List<RelationshipUpdateFields>() : mirror.UpdateFields;
                    List<RelationshipUpdateFields> updatedMirrorRelationshipFields = new List<RelationshipUpdateFields>();
                    RelationshipUpdateFields defaultRelationshipUpdateField = new RelationshipUpdateFields()
                    { LeftField = null, RightField = null, RightValue = null };

                    // The loop runs to the longer list. Example: rmd1 has 3 entries and mirror 1,
                    // so for i = 1 and 2 a blank mirror entry is created, kept in the rebuilt list
                    // and, when applying, filled from rmd1. With rmd1 at 2 and mirror at 3, index
                    // 2 is compared against all-null fields and reported, but its mirror entry is
                    // left out of the rebuilt list.
                    for (int i = 0; i < relationshipFields.Count || i < relationshipFieldsMirror.Count; i++)
                    {
                        RelationshipUpdateFields relationshipField;
                        RelationshipUpdateFields relationshipFieldMirror = null;

                        // We have to handle relationshipfields from the original that are not in the Mirror
                        if (i < relationshipFieldsMirror.Count)
                        {
                            relationshipFieldMirror = relationshipFieldsMirror[i];
                        }
                        else
                        {
                            relationshipFieldMirror = new RelationshipUpdateFields()
                            { LeftField = null, RightField = null, RightValue = null };
                        }
                        if (i < relationshipFields.Count)
                        {
                            relationshipField = relationshipFields[i];
                            // Only indexes present in rmd1 keep a mirror entry, so the rebuilt
                            // list always has the length of rmd1's list.
                            updatedMirrorRelationshipFields.Add(relationshipFieldMirror);
                        }
                        else
                        {
                            // The shared all-null default is only read; applied values are written
                            // into the mirror entry and never into relationshipField.
                            relationshipField = defaultRelationshipUpdateField;
                        }
                        if ((!compare(string.Format(CultureInfo.InvariantCulture, "UpdateFields[{0}].LeftField", i), relationshipField.LeftField, relationshipFieldMirror.LeftField)) && bApply)
                        {
                            relationshipFieldMirror.LeftField = relationshipField.LeftField;
                            bChange2 = true;
                            var v = diffs.Last();
                            v.Value.action = string.Format(CultureInfo.InvariantCulture, "set to {0}", nvl(relationshipField.LeftField));
                        }
                        if ((!compare(string.Format(CultureInfo.InvariantCulture, "UpdateFields[{0}].RightField", i), relationshipField.RightField, relationshipFieldMirror.RightField)) && bApply)
                        {
                            relationshipFieldMirror.RightField = relationshipField.RightField;
                            bChange2 = true;
                            var v = diffs.Last();
                            v.Value.action = string.Format(CultureInfo.InvariantCulture, "set to {0}", nvl(relationshipField.RightField));
                        }
                        if ((!compare(string.Format(CultureInfo.InvariantCulture, "UpdateFields[{0}].RightValue", i), relationshipField.RightValue, relationshipFieldMirror.RightValue)) && bApply)
                        {
                            relationshipFieldMirror.RightValue = relationshipField.RightValue;
                            bChange2 = true;
                            var v = diffs.Last();
                            v.Value.action = string.Format(CultureInfo.InvariantCulture, "set to {0}", nvl(relationshipField.RightValue));
                        }
                    }
                    // Whenever rmd1 has a list, the mirror's list is replaced with the rebuilt
                    // one; this step has no bApply check and does not set bChange2. When rmd1 has
                    // no list, the mirror keeps its own entries, although they were compared
                    // against nulls.
                    if (rmd1.UpdateFields != null)
                    {
                        mirror.UpdateFields = updatedMirrorRelationshipFields;
                    }
                }
                // Conditions are expression trees, so equality goes through
                // ExpressionUtils.ExpressionEquals, and the difference is added by hand with
                // printed text instead of through compareProp.
                if (!DataLayer.Expressions.ExpressionUtils.ExpressionEquals(rmd1.Condition, mirror.Condition))
                {
                    var e1 = ExpressionPrinter.ExpressionToString(rmd1.Condition, context, null, 80, null);
                    var e2 = ExpressionPrinter.ExpressionToString(mirror.Condition, context, null, 80, null);

                    // The ampersand is escaped first: 'a < b' becomes 'a &lt; b', whereas escaping
                    // & last would turn that into 'a &amp;lt; b'. Escaping stops operators in the
                    // condition from breaking the HTML table built below.
                    e1 = e1.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
                    e2 = e2.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");

                    add("Condition", e1, e2);

                    if (bApply)
                    {
                        // Applying never removes a condition: if rmd1 has one it overwrites the
                        // mirror's and sets bChange2; otherwise the mirror's condition is copied
                        // back into rmd1 and bChange1 is set.
                        if (rmd1.Condition != null)
                        {
                            mirror.Condition = rmd1.Condition;
                            bChange2 = true;
                            var v = diffs.Last();
                            v.Value.action = string.Format(CultureInfo.InvariantCulture, "set to {0}", e1);
                        }
                        else
                        {
                            rmd1.Condition = mirror.Condition;
                            bChange1 = true;
                            var v = diffs.Last();
                            v.Value.action = string.Format(CultureInfo.InvariantCulture, "set to {0}", e2);
                        }
                    }
                }

                // With no recorded differences no table is built.
                if (diffs.Count == 0) { return; }

                var h = new StringBuilder();

                // Apply mode adds a fourth Action column showing the text set on each entry above;
                // report mode shows only the property name and the two values. Apart from the
                // condition text, values go into the cells exactly as recorded.
                if (bApply)
                {
                    h.AppendFormat("<table border='1' cellspacing='0'><tr><td colspan='4'>{0} Differences</td></tr>", relationship);
                    h.Append("<tr><td style='padding: 1px 5px 1px 5px;'>Property</td><td style='padding: 1px 5px 1px 5px;'>Value 1</td><td style='padding: 1px 5px 1px 5px;'>Value 2</td><td style='padding: 1px 5px 1px 5px;'>Action</td></tr>");

                    foreach (var d in diffs)
                    {
                        h.AppendFormat("<tr><td style='padding: 1px 5px 1px 5px;'>{0}</td><td style='padding: 1px 5px 1px 5px;'>{1}</td><td style='padding: 1px 5px 1px 5px;'>{2}</td><td style='padding: 1px 5px 1px 5px;'>{3}</td></tr>",
                                        d.Key, d.Value.v1, d.Value.v2, d.Value.action);
                    }
                }
                else
                {
                    h.AppendFormat("<table border='1' cellspacing='0'><tr><td colspan='3'>{0} Differences</td></tr>", relationship);
                    h.Append("<tr><td style='padding: 1px 5px 1px 5px;'>Property</td><td style='padding: 1px 5px 1px 5px;'>Value 1</td><td style='padding: 1px 5px 1px 5px;'>Value 2</td></tr>");

                    foreach (var d in diffs)
                    {
                        h.AppendFormat("<tr><td style='padding: 1px 5px 1px 5px;'>{0}</td><td style='padding: 1px 5px 1px 5px;'>{1}</td><td style='padding: 1px 5px 1px 5px;'>{2}</td></tr>",
                                        d.Key, d.Value.v1, d.Value.v2);
                    }
                }

                // A div holding a non-breaking space follows each table, leaving a blank line
                // between consecutive tables in rpt.
                h.Append("</table><div>&nbsp;</div>");

                rpt.Add(h.ToString());
            }

            /// <summary>
            /// Renders every entry in diffs as a three-column table under a generic 'Differences'
            /// caption, without the Action column even if actions were set; returns an empty string
            /// when diffs is empty.
            /// </summary>
            public String report()
            {
                if (diffs.Count == 0) { return ""; }

                var h = new StringBuilder();

                h.Append("<table border='1' cellspacing='0'><tr><td colspan='3'>Differences</td></tr>");
                h.Append("<tr><td style='padding: 1px 5px 1px 5px;'>Property</td><td style='padding: 1px 5px 1px 5px;'>Value 1</td><td style='padding: 1px 5px 1px 5px;'>Value 2</td></tr>");

                foreach (var d in diffs)
                {
                    h.AppendFormat("<tr><td style='padding: 1px 5px 1px 5px;'>{0}</td><td style='padding: 1px 5px 1px 5px;'>{1}</td><td style='padding: 1px 5px 1px 5px;'>{2}</td></tr>", 
                                    d.Key, d.Value.v1, d.Value.v2);
                }

                h.Append("</table><div>&nbsp;</div>");

                return h.ToString();
            }
        }

        /////////////////////////////////////////////////////////////////////////////////////////////
        
        class Relationship
        {
            /// <summary>
            /// Bundles a key string with a relationship definition and a table definition in public
            /// mutable fields; the constructor stores its arguments as given, with the
            /// RelationshipMetaData in md and the TableMetaData in rmd.
            /// </summary>
            public Relationship(string k, RelationshipMetaData d, TableMetaData td)
            {
                tableRef = k;
                md = d;
                rmd = td;
            }

            public string tableRef;
            public RelationshipMetaData md;
            public TableMetaData rmd;
        }

        /// <summary>
        /// Data used for object select service methods.
        /// </summary>
        public class SelectData
        {
            /// <summary>
            /// Object data for the selected row.
            /// </summary>
            public HEAT.Form.FormServiceController.SearchObjectData data;
            /// <summary>
            /// Current workspace data.
            /// </summary>
            public ObjectWorkspace.WorkspaceData workspace;
        }

        /// <summary>
        /// Class for holding a localized field information.
        /// </summary>
        public class LocalizedField
        {
            /// <summary>
            /// Left bracket.
            /// </summary>
            public const string LeftBracket = "(";

            /// <summary>
            /// Right bracket.
            /// </summary>
            public const string RightBracket = ")";

            /// <summary>
            /// The field name.
            /// </summary>
            public string Name;

            /// <summary>
            /// The localization culture info.
            /// </summary>
            public string Language;

            /// <summary>
            /// The display name culture info.
            /// </summary>
            public string CultureDisplayName;
            
            /// <summary>
            /// Gets the localized query name.
            /// </summary>
            public string QueryName { get; private set; }

            /// <summary>
            /// Initializes a new instance of the <see cref="LocalizedField"/> class.
            /// </summary>
            public LocalizedField()
            {
            }

            /// <summary>
            /// Initializes a new instance of the <see cref="LocalizedField"/> class.
            /// </summary>
            /// <param name="name">The name.</param> 
            public LocalizedField(string name)
            {
                // The field name doubles as the query name, and both the language and the culture
                // display name start as Global.Localization.DefaultLanguage.
                Name = name;
                QueryName = name;
                Language = Global.Localization.DefaultLanguage;
                CultureDisplayName = Global.Localization.DefaultLanguage;
            }

            /// <summary>
            /// Initializes a new instance of the <see cref="LocalizedField"/> class.
            /// </summary>
            /// <param name="name">The name.</param>
            /// <param name="columnName">The column name.</param> 
            public LocalizedField(string name, string columnName)
            {
                // Same defaults as the one-argument form, except the query name is the given
                // column name, so Name and QueryName can differ.
                Name = name;
                QueryName = columnName;
                Language = Global.Localization.DefaultLanguage;
                CultureDisplayName = Global.Localization.DefaultLanguage;
            }

            /// <summary>
            /// Initializes a new instance of the <see cref="LocalizedField"/> class.
            /// </summary>
            /// <param name="name">The name.</param>
            /// <param name="queryName">The localized query name.</param> 
            /// <param name="language">The localization culture info.</param>
            /// <param name="cultureDisplayName">The display name culture info.</param>
            public LocalizedField(string name, string queryName, string language, string cultureDisplayName) 
            {
                Name = name;
                QueryName = queryName;
                Language = language;
                // Only this constructor passes the display name through GetColtureDisplay, which
                // trims any trailing bracketed part.
                CultureDisplayName = GetColtureDisplay(cultureDisplayName);
            }

            /// <summary>
            /// Gets the colture display.
            /// </summary>
            private string GetColtureDisplay(string cultureDisplayName)
            {
                // Strips a trailing parenthesised suffix: 'English (United States)' becomes
                // 'English'. Text that does not end in ')' is returned unchanged. The argument
                // must not be null, and text that ends in ')' but contains no '(' makes
                // LastIndexOf return -1, so Substring throws ArgumentOutOfRangeException.
                if (!cultureDisplayName.EndsWith(RightBracket))
                {
                    return cultureDisplayName;
                }

                return cultureDisplayName.Substring(0, cultureDisplayName.LastIndexOf(LeftBracket)).TrimEnd();
            }
        }

        /// <summary>
        /// Class for bulk updating localized fields.
        /// </summary>
        public class UpdateLocalizedField
        {
            /// <summary>
            /// Gets or sets the field name.
            /// </summary>
            public string FieldName;

            /// <summary>
            /// Gets or sets the language pack identifier.
            /// </summary>
            public string LanguagePackId;

            /// <summary>
            /// Gets or sets the field value.
            /// </summary>
            public string Value;
        }

        /// <summary>
        /// Private result shape visible only inside AdminAPI, holding a success flag, a
        /// LoggingSessionId string and a list of (SubSystemID, string) pairs.
        /// </summary>
        private class UpdateIndexResponseModel
        {
            public bool Result { get; set; }
            public string LoggingSessionId { get; set; }
            public List<(SubSystemID, string)> LocalLogs { get; set; }
        }
    }
}
