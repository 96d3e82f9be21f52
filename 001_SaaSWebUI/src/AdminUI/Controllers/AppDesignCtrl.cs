/*
 * Static admin-designer back end that reads and edits application metadata through Meta.Readonly
 * and Meta.Writable. It covers business objects (tables), validation lists, forms, grids, shelf
 * objects, Gantt charts, calendars and business-object filters. Read methods mostly turn metadata
 * into string arrays or small transfer objects, filtered by a name prefix and sorted for pickers.
 * The Gantt helpers walk backward many-to-one relationships and field types to decide which tables
 * can serve as main, milestone or task objects. Form and grid deletes check for references first,
 * through the metadata reverse index when it is populated and otherwise by scanning every layout;
 * Gantt chart deletes check only when the index is populated. Shared DetailsInfo descriptors,
 * built once in the static constructor, tell the generic GetObjects query which definition column
 * to parse and which extra columns to emit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Linq.Expressions;
using System.Web;
using System.Globalization;
using System.Collections;
using System.Text.RegularExpressions;

using HEAT.BrandingSettings;
using HEAT.ObjectMatching.Controllers;
using HEAT.ObjectMatching.Models;

using MetaDataDefinition;
using MetaDataDefinition.Revisions.R1;
using FieldType = MetaDataDefinition.Revisions.R1.FieldType;
using MetaDataDefinition.Revisions.R1.ReadOnly;

using DataLayer;
using DataLayer.Modularization;
using DataLayer.Security;
using DataLayer.Security.SaaS;
using DataLayer.Utility;
using DataLayer.Utility.Infrastructure;
using DataLayer.MetaData.ReverseIndex;
using DataLayer.Validation.Infrastructure;
using DataLayer.Expressions;
using static DataLayer.DbMaintenance.DBMaintain;

using SaaS.WebUI.QuickActions;
using SaaS.WebUI.MetadataServices;
using SaaS.WebUI.Context;
using SaaS.WebUI.Exceptions;
using SaaS.WebUI.Services;
using SaaS.WebUI.ThumbnailGenerator.controllers;

using ServiceManager.Logging;
using DataAccess = global::DataLayer.DataAccess;
using ExpressionHelper = HEAT.Form.FormServiceController.ExpressionHelper;


namespace SaaS.WebUI.AdminUI.Controllers
{
    public static partial class AppDesignCtrl
    {
        /// <summary>
        /// Date-like data types for the "date" and "dateall" categories of GetBusinessObjectFields;
        /// a field of type Date or DateTime qualifies.
        /// </summary>
        private static List<DBDataType> dateTypes = new List<DBDataType>()
        {
            DBDataType.Date,
            DBDataType.DateTime
        };

        /// <summary>
        /// Only DateTime qualifies for "datetime" and "datetimeall" and for the datetime count in
        /// IsContainsTypeFields. A plain Date field therefore never helps a table fit as a Gantt
        /// task or milestone.
        /// </summary>
        private static List<DBDataType> dateTimeTypes = new List<DBDataType>()
        {
            DBDataType.DateTime
        };

        /// <summary>
        /// Percent type for the "percent" category. Percent is also listed in numberTypes, so one
        /// Percent field answers both a percent lookup and a number lookup.
        /// </summary>
        private static List<DBDataType> percentTypes = new List<DBDataType>()
        {
            DBDataType.Percent
        };

        /// <summary>
        /// Numeric types for the "number" category: Percent, Currency and the floating types. No
        /// integer type is listed here.
        /// </summary>
        private static List<DBDataType> numberTypes = new List<DBDataType>()
        {
            DBDataType.Percent,
            DBDataType.Currency,
            DBDataType.Double,
            DBDataType.Float,
            DBDataType.Real
        };

        /// <summary>
        /// Types offered by the "filter" category of GetBusinessObjectFields; this category is
        /// applied only to non-computed fields.
        /// </summary>
        private static List<DBDataType> filtersTypes = new List<DBDataType>()
        {
            DBDataType.Bool,
            DBDataType.Char,
            DBDataType.CharMax,
            DBDataType.DateTimeOffset,
            DBDataType.Date,
            DBDataType.DateTime,
            DBDataType.Percent,
            DBDataType.Currency,
            DBDataType.Double,
            DBDataType.Float,
            DBDataType.Real,
            DBDataType.XmlDoc,
            DBDataType.NVarCharMax,
            DBDataType.VarBinaryMax,
            DBDataType.VarCharMax,
            DBDataType.Enum
        };

        /// <summary>
        /// Returns the most recently modified business objects, newest first. The current user's
        /// profile table gets a ProfileEmployeeBriefBusinessObject that also carries the length of
        /// its LoginID field. The limit test after each Add caps the result at ten briefs.
        /// </summary>
        public static IEnumerable<BriefBusinessObject> GetBriefBusinessObjectsFromBrief(ISessionContext context)
        {
            var objects = new List<BriefBusinessObject>();

            var tables = Meta.Readonly.GetAllBrief<ITableMetaDataBrief>(context);

            // Table ref of the business-object type that holds the current user's profile; each
            // brief's TableRef is compared against it to choose the subclass.
            var profileTableRef = AuthorizationSaaS.CachedUserInfo.GetCurrentUserBusinessObjectType(context);

            var limit = 8;

            foreach (var table in tables.OrderByDescending(t => t.LastModified))
            {
                BriefBusinessObject brief = new BriefBusinessObject();

                // Only the profile table needs a full metadata load, because the brief has no
                // field lengths. That table is expected to have a field named LoginID.
                if (table.TableRef == profileTableRef)
                {
                    var temp = Meta.Readonly.Get<ITableMetaData>(profileTableRef, context);
                    brief = new ProfileEmployeeBriefBusinessObject
                    {
                        loginIdFieldLength = temp.Fields["LoginID"].Length
                    };
                }

                // The common properties are assigned after the type choice, so both the plain
                // brief and the profile brief receive them.
                brief.id = table.TableRef;
                brief.name = table.DesignerName;
                brief.lastModDateTime = table.LastModified;
                brief.displayName = table.DisplayName;

                objects.Add(brief);

                // limit-- tests the old value. Starting from 8, the test fails after each of the
                // first nine objects (8 down to 0). It succeeds after the tenth, when the old
                // value is -1.
                if (limit-- < 0)
                {
                    break;
                }
            }

            return objects;
        }

        /// <summary>
        /// Full, unordered list of every business object with its ownership, change-control and
        /// permission flags. Unlike the FromBrief variant there is no cap. Permission metadata is
        /// loaded once per table, so the cost grows with the table count.
        /// </summary>
        public static IEnumerable<BriefBusinessObject> GetBriefBusinessObjects(ISessionContext context)
        {
            var objects = new List<BriefBusinessObject>();

            var tables = Meta.Readonly.GetAllBrief<ITableMetaDataBrief>(context);

            var profileTableRef = AuthorizationSaaS.CachedUserInfo.GetCurrentUserBusinessObjectType(context);

            foreach (var table in tables)
            {
                BriefBusinessObject brief = new BriefBusinessObject();

                if (table.TableRef == profileTableRef)
                {
                    var temp = Meta.Readonly.Get<ITableMetaData>(profileTableRef, context);
                    brief = new ProfileEmployeeBriefBusinessObject
                    {
                        loginIdFieldLength = temp.Fields["LoginID"].Length
                    };
                }

                brief.id = table.TableRef;
                brief.name = table.DesignerName;
                brief.lastModDateTime = table.LastModified;
                brief.displayName = table.DisplayName;
                // Reading Description can throw for some briefs. The error is logged under the MDR
                // subsystem, and the brief is still added with no description rather than failing
                // the whole list.
                try
                {
                    brief.description = table.Description;
                }
                catch (Exception e)
                {
                    new LogAccess().LogError(
                        SubSystemID.MDR,
                        LoggingContext.FromSessionContext(context),
                        e);
                }

                brief.pureValidationObject = table.PureValidationObject;
                brief.isFrsOwned = table.IsFrsOwned;
                brief.commonlyUsed = table.CommonlyUsed;
                brief.IsInChangeControl = table.IsInChangeControl;
                brief.modifiedBy = table.ModifiedBy;
                brief.isBradalinOwned = table.IsBradalinOwned;

                // PermissionMetaData is looked up by table ref. When none exists, the
                // null-conditional leaves permissions null.
                var permissions = Meta.Readonly.Get<PermissionMetaData>(table.TableRef, context);

                brief.permissions = permissions?.Permissions;

                objects.Add(brief);
            }

            return objects;
        }

        /// <summary>
        /// Lists self-relationships of tableRef that are one-to-one on both ends and asymmetric, as
        /// pairs of [relationship tag, relationship key]. A blank or unknown tableRef yields an
        /// empty list.
        /// </summary>
        public static IEnumerable<string[]> GetSelfRelatedTags(ISessionContext context, string name, string tableRef)
        {
            var result = new List<string[]>();

            if (string.IsNullOrWhiteSpace(tableRef))
            {
                return result;
            }

            var table = Meta.Readonly.Get<ITableMetaData>(tableRef, context);
            if (table == null)
            {
                return result;
            }

            foreach (var relationshipKey in table.Relationships.Keys)
            {
                // The relationship key encodes the related table; only keys that point back at the
                // same table are kept.
                var relatedTableRef = relationshipKey.TableRefFromRelationshipKey();
                if (tableRef != relatedTableRef)
                {
                    continue;
                }

                var relationship = table.Relationships[relationshipKey];
                if (relationship.HereCardinality != RelationshipCardinality.One)
                {
                    continue;
                }

                if (relationship.ThereCardinality != RelationshipCardinality.One)
                {
                    continue;
                }

                // Symmetric self-relationships are skipped. The tags returned here are what
                // GetGanttChart later matches against a chart's predecessor and successor tags.
                if (!relationship.IsASymmetric)
                {
                    continue;
                }

                result.Add(new[] { relationship.Tag, relationshipKey });
            }

            return result;
        }

        /// <summary>
        /// Builds the picker of child objects for one Gantt chart level. Exactly one of milestone
        /// and task must be true; equal flags return an empty list. Each qualifying child table,
        /// and each qualifying derived type of a base-type child, becomes ["table.key", plain
        /// label, bold label].
        /// </summary>
        public static IEnumerable<string[]> GetMilestoneOrTaskObjectList(ISessionContext context, string name, string tableRef, bool milestone, bool task)
        {
            var result = new List<string[]>();

            if (string.IsNullOrWhiteSpace(tableRef) || milestone == task)
            {
                return result;
            }

            var table = Meta.Readonly.Get<ITableMetaData>(tableRef, context);
            if (table == null)
            {
                return result;
            }

            foreach (var relationshipKey in table.Relationships.Keys)
            {
                var relatedTableRef = relationshipKey.TableRefFromRelationshipKey();
                if (tableRef == relatedTableRef)
                {
                    continue;
                }

                var relationship = table.Relationships[relationshipKey];
                // Only backward relationships with Many on this side and One on the other are
                // candidates. IsFitMilestoneGanttObject and IsFitMainGanttObject require the same
                // shape.
                if (relationship.Direction != RelationshipDirection.Backward
                    || relationship.HereCardinality != RelationshipCardinality.Many
                    || relationship.ThereCardinality != RelationshipCardinality.One)
                {
                    continue;
                }
                var detailsTable = Meta.Readonly.Get<ITableMetaData>(relatedTableRef, context);
                // With milestone=true and task=false this reduces to
                // IsFitMilestoneGanttObject(details). With task=true it reduces to
                // IsFitTaskGanttObject(details). Short-circuiting means only the relevant fitness
                // test runs.
                var fitMilestoneOrTask = (task || IsFitMilestoneGanttObject(context, detailsTable))
                                    && (milestone || IsFitTaskGanttObject(context, detailsTable));
                if (fitMilestoneOrTask)
                {
                    // Example: related table "Item#", DesignerName "Parent", ThereRequired false
                    // gives the label "Item# via Parent (0..N : 0..1)". When the relationship is
                    // required, the "0.." prefix is dropped, giving "(N : 0..1)".
                    result.Add(new string[]
                    {
                        String.Format("{0}.{1}", relatedTableRef, relationshipKey),
                        String.Format(GanttChartEditData.RelationshipFormat, relatedTableRef,
                            relationship.DesignerName, relationship.ThereRequired ? "" : "0.."),
                        String.Format(GanttChartEditData.RelationshipBoldFormat, relatedTableRef, 
                            relationship.DesignerName, relationship.ThereRequired ? "" : "0..")
                    });
                }

                // Derived types of a base-type child are listed separately under the same
                // relationship key, so a chart can target a specific subtype.
                if (!detailsTable.IsBaseType())
                {
                    continue;
                }
                foreach (var derivedType in detailsTable.GetDerivedTypes(context))
                {
                    if (derivedType.TableRef == relatedTableRef)
                    {
                        continue;
                    }
                    // A derived type is listed when its base already fit, or when the derived type
                    // fits on its own. && binds tighter than ||, so the two parenthesized tests
                    // together form the second alternative.
                    if (fitMilestoneOrTask
                        || (task || IsFitMilestoneGanttObject(context, derivedType))
                        && (milestone || IsFitTaskGanttObject(context, derivedType)))
                    {
                        result.Add(new string[]
                        {
                            String.Format("{0}.{1}", derivedType.TableRef, relationshipKey),
                            String.Format(GanttChartEditData.RelationshipFormat, derivedType.TableRef,
                                relationship.DesignerName, relationship.ThereRequired ? "" : "0.."),
                            String.Format(GanttChartEditData.RelationshipBoldFormat, derivedType.TableRef, 
                                relationship.DesignerName, relationship.ThereRequired ? "" : "0..")
                        });
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Returns true as soon as the table has count non-system fields of the requested kind;
        /// count 0 returns true without scanning. "datetime" counts DateTime fields other than
        /// CreatedDateTime and LastModDateTime, computed or not. "percent" and "number" count only
        /// non-computed fields. Any other kind never matches, so the result is false.
        /// </summary>
        private static bool IsContainsTypeFields(ITableMetaData table, string fieldType, int count)
        {
            if (count == 0)
            {
                return true;
            }
            int containsFields = 0;
            foreach (var fieldkey in table.Fields.Keys)
            {
                var field = table.Fields[fieldkey];
                if (field.System)
                {
                    continue;
                }
                var type = field.DataType;
                // Excluding the two audit timestamps means they never count toward the two-date
                // requirement of a Gantt fit.
                if (fieldType.Equals("datetime", StringComparison.OrdinalIgnoreCase) && 
                    dateTimeTypes.Contains(type) && field.FieldName != "CreatedDateTime" && field.FieldName != "LastModDateTime")
                {
                    containsFields++;
                    if (containsFields == count)
                    {
                        return true;
                    }
                }
                // Computed fields may count as datetime, but they are skipped for percent and
                // number.
                if (field.FieldType != FieldType.Computed)
                {
                    if (fieldType.Equals("percent", StringComparison.OrdinalIgnoreCase) && percentTypes.Contains(type))
                    {
                        containsFields++;
                        if (containsFields == count)
                        {
                            return true;
                        }
                    }
                    if (fieldType.Equals("number", StringComparison.OrdinalIgnoreCase) && numberTypes.Contains(type))
                    {
                        containsFields++;
                        if (containsFields == count)
                        {
                            return true;
                        }
                    }
                }
            }
            return false; 
        }

        /// <summary>
        /// A task candidate needs at least two DateTime fields and one non-computed Percent field.
        /// Example: Start and End as DateTime plus a Percent field gives true. A table whose start
        /// is a Date field fails.
        /// </summary>
        private static bool IsFitTaskGanttObject(ISessionContext context, ITableMetaData table)
        {
            return IsContainsTypeFields(table, "datetime", 2) && IsContainsTypeFields(table, "percent", 1);
        }

        /// <summary>
        /// A milestone candidate needs the task field shape plus a number field. It also needs a
        /// backward many-to-one child that fits as a task, directly or through a derived type of a
        /// base-type child. Because Percent is in numberTypes, a single Percent field satisfies
        /// both the percent check and the number check.
        /// </summary>
        private static bool IsFitMilestoneGanttObject(ISessionContext context, ITableMetaData table)
        {
            if (!IsContainsTypeFields(table, "datetime", 2) || !IsContainsTypeFields(table, "number", 1) ||
                !IsContainsTypeFields(table, "percent", 1))
            {
                return false;
            }
            // Relationships back to the same table are ignored, so a table's own
            // self-relationships never make it a milestone.
            foreach (var relationshipKey in table.Relationships.Keys)
            {
                var relatedTableRef = relationshipKey.TableRefFromRelationshipKey();
                if (table.TableRef == relatedTableRef)
                {
                    continue;
                }

                var relationship = table.Relationships[relationshipKey];
                if (relationship.Direction != RelationshipDirection.Backward
                    || relationship.HereCardinality != RelationshipCardinality.Many
                    || relationship.ThereCardinality != RelationshipCardinality.One)
                {
                    continue;
                }
                var detailsTable = Meta.Readonly.Get<ITableMetaData>(relatedTableRef, context);

                if (IsFitTaskGanttObject(context, detailsTable))
                {
                    return true;
                }

                if (!detailsTable.IsBaseType())
                {
                    continue;
                }
                foreach (var derivedType in detailsTable.GetDerivedTypes(context))
                {
                    // The derived-type loop skips the table under test, so it cannot qualify
                    // through itself.
                    if (derivedType.TableRef == table.TableRef)
                    {
                        continue;
                    }
                    if (IsFitTaskGanttObject(context, derivedType))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// A main chart object has a backward many-to-one child that fits as a milestone, directly
        /// or through a derived type of a base-type child. The checks nest main → milestone → task,
        /// each level looking one relationship deeper.
        /// </summary>
        private static bool IsFitMainGanttObject(ISessionContext context, ITableMetaData table)
        {
            foreach (var relationshipKey in table.Relationships.Keys)
            {
                var relatedTableRef = relationshipKey.TableRefFromRelationshipKey();
                if (table.TableRef == relatedTableRef)
                {
                    continue;
                }

                var relationship = table.Relationships[relationshipKey];
                if (relationship.Direction != RelationshipDirection.Backward
                    || relationship.HereCardinality != RelationshipCardinality.Many
                    || relationship.ThereCardinality != RelationshipCardinality.One)
                {
                    continue;
                }
                var detailsTable = Meta.Readonly.Get<ITableMetaData>(relatedTableRef, context);

                if (IsFitMilestoneGanttObject(context, detailsTable))
                {
                    return true;
                }

                if (!detailsTable.IsBaseType())
                {
                    continue;
                }
                foreach (var derivedType in detailsTable.GetDerivedTypes(context))
                {
                    if (derivedType.TableRef == table.TableRef)
                    {
                        continue;
                    }
                    if (IsFitMilestoneGanttObject(context, derivedType))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Name-prefix picker of non-system business objects, ordered by designer name. It matches
        /// either the display name or the designer name, ignoring case. System tables are filtered
        /// out, so the third column is always empty.
        /// </summary>
        public static IEnumerable<string[]> GetAllBusinessObjects(ISessionContext context, string name)
        {
            return Meta.Readonly.GetAllBrief<ITableMetaDataBrief>(context)
                .Where(
                    table => (string.IsNullOrWhiteSpace(name)
                    || table.DisplayName.StartsWith(name, StringComparison.OrdinalIgnoreCase)
                    || table.DesignerName.StartsWith(name, StringComparison.OrdinalIgnoreCase)) && !table.System)
                .OrderBy(table => table.DesignerName)
                .Select(
                    table => new[]
                                {
                                    table.TableRef,
                                    table.DesignerName,
                                    table.System ? "yes" : string.Empty
                                });
        }

        /// <summary>
        /// Returns [Id, Name] for each search the given role may use on the calendar's table. A
        /// blank or unknown calendar name returns an empty list.
        /// </summary>
        public static IEnumerable<string[]> GetSearchForCalendar(ISessionContext context, string name, string roleId, string calendarName)
        {
            if (string.IsNullOrWhiteSpace(calendarName))
            {
                return new  List<string[]>();
            }
            var calendar = Meta.Readonly.Get<ICalendarMetaDataBrief>(calendarName, context);
            if (calendar == null)
            {
                return new List<string[]>();
            }
            var searchList = SearchController.GetSearchListForRole(calendar.TableRef, context, roleId);
            var result = new List<string[]>();
            foreach (var item in searchList)
            {
                result.Add(new []{ item.Id.ToString(), item.Name});
            }

            return result;
        }

        /// <summary>
        /// Calendar-name picker filtered by a case-insensitive prefix; each entry is a one-element
        /// array holding the calendar name.
        /// </summary>
        public static IEnumerable<string[]> GetDataForCalendar(ISessionContext context, string name)
        {
            return Meta.Readonly.GetAllBrief<ICalendarMetaDataBrief>(context)
                .Where(
                    table => (string.IsNullOrWhiteSpace(name)
                    || table.CalendarName.StartsWith(name, StringComparison.OrdinalIgnoreCase)))
                .Select(
                    table => new[]
                                {
                                    table.CalendarName
                                }).ToList();
        }

        /// <summary>
        /// Display name of the validation list that validates fieldRef on tableRef. Returns an
        /// empty string when the table is missing or the field is not validated.
        /// </summary>
        public static string GetValidationListName(ISessionContext sessionContext,  string tableRef, string fieldRef)
        {
            var table = Meta.Readonly.Get<ITableMetaData>(tableRef, sessionContext);
            if (table != null && table.ValidatedFields.ContainsKey(fieldRef))
            {
                var list = Meta.Readonly.Get<IValidationListDefinition>(
                    table.ValidatedFields[fieldRef].ValidatorRef, sessionContext);
                return list.DisplayName;
            }

            return string.Empty;
        }

        /// <summary>
        /// Gathers what the filter editor needs: the object's search data, each validated field
        /// with its list's display name, and every field with its search type and full-text-index
        /// membership. HttpContext.Current must be present, because the converted request is passed
        /// to GetSearchFieldType.
        /// </summary>
        public static BusinessObjectFilterEditData GetFilterEditData(ISessionContext sessionContext, string tableRef)
        {
            var currentContext = ContextConverter.Convert(HttpContext.Current);
            var result = new BusinessObjectFilterEditData();
            result.SearchObjectData = FormService.GetObjectSearchDataImpl(sessionContext, tableRef, null, true);
            result.Validations = new List<BusinessObjectValidation>();
            result.Fields = new List<BusinessObjectFilterEditField>();
            // Validated fields are listed first, then all fields in the order table.Fields
            // enumerates them.
            var table = Meta.Readonly.Get<ITableMetaData>(tableRef, sessionContext);
            foreach (var fieldName in table.ValidatedFields.Keys)
            {
                var validation = Meta.Readonly.Get<IValidationListDefinition>(table.ValidatedFields[fieldName].ValidatorRef, sessionContext);
                result.Validations.Add(new BusinessObjectValidation()
                                        {
                                            FieldName = fieldName,
                                            DisplayName = validation.DisplayName
                                        });
            }
            foreach (var fieldName in table.Fields.Keys)
            {
                var field = table.Fields[fieldName];
                var fieldType = SearchController.GetSearchFieldType(field, table, currentContext.Request);
                // IsFullTextSearch is false both when the table has no full-text index and when
                // the index does not contain the field.
                result.Fields.Add(new BusinessObjectFilterEditField()
                                    {
                                        FieldName = field.FieldName,
                                        DisplayName = field.DisplayName,
                                        FieldType = fieldType,
                                        IsFullTextSearch = (table.FullTextSearchIndex!=null && table.FullTextSearchIndex.Fields.ContainsKey(field.FieldName))
                                    });
            }

            return result;
        }

        public static bool GetLicensingStatus()
        {
            return true;
        }

        /// <summary>
        /// Field picker for designers. It keeps fields whose FieldName starts with name (ignoring
        /// case), orders them by display name, and filters by the category in fieldType. Recognized
        /// categories are validation, date, dateall, datetime, datetimeall, percent, number and
        /// filter; any other value yields an empty list. fieldType names a single category, so each
        /// field is added at most once.
        /// </summary>
        public static IEnumerable<string[]> GetBusinessObjectFields(
            ISessionContext context, string name,
            string tableRef, string fieldType)
        {
            var table = Meta.Readonly.Get<ITableMetaData>(tableRef, context);
            if (table == null)
            {
                return new List<string[]>();
            }

            var result = new List<string[]>();

            foreach (var key in
                from key in table.Fields.Keys
                where string.IsNullOrWhiteSpace(name) ||
                    table.Fields[key].FieldName.StartsWith(name, StringComparison.OrdinalIgnoreCase)
                orderby table.Fields[key].DisplayName
                select key)
            {
                var field = table.Fields[key];
                var type = field.DataType;
                // "validation" picks fields bound to a validation list, whatever their data type.
                if (fieldType.Equals("validation", StringComparison.OrdinalIgnoreCase)
                    && table.ValidatedFields.ContainsKey(key))
                {
                    result.Add(new[]
                                {
                                    field.FieldName,
                                    field.DisplayName
                                });
                }
                // "date" and "datetime" drop the two audit timestamps; the "all" variants keep
                // them. Example: a Date field passes "date" and "dateall" but never "datetime".
                if (fieldType.Equals("date", StringComparison.OrdinalIgnoreCase)
                    && dateTypes.Contains(type) && field.FieldName != "CreatedDateTime" && field.FieldName != "LastModDateTime")
                {
                    result.Add(
                        new[]
                            {
                                field.FieldName,
                                field.DisplayName
                            });
                }
                if (fieldType.Equals("dateall", StringComparison.OrdinalIgnoreCase)
                    && dateTypes.Contains(type))
                {
                    result.Add(
                        new[]
                            {
                                field.FieldName,
                                field.DisplayName
                            });
                }
                if (fieldType.Equals("datetime", StringComparison.OrdinalIgnoreCase)
                    && dateTimeTypes.Contains(type) && field.FieldName != "CreatedDateTime" && field.FieldName != "LastModDateTime")
                {
                    result.Add(
                        new[]
                            {
                                field.FieldName,
                                field.DisplayName
                            });
                }
                if (fieldType.Equals("datetimeall", StringComparison.OrdinalIgnoreCase)
                    && dateTimeTypes.Contains(type))
                {
                    result.Add(
                        new[]
                            {
                                field.FieldName,
                                field.DisplayName
                            });
                }
                // The percent, number and filter categories exclude computed fields, so a computed
                // numeric field is never offered for them.
                if (field.FieldType != FieldType.Computed)
                {
                    if (fieldType.Equals("percent", StringComparison.OrdinalIgnoreCase)
                        && percentTypes.Contains(type))
                    {
                        result.Add(
                            new[]
                                {
                                    field.FieldName,
                                    field.DisplayName
                                });
                    }
                    if (fieldType.Equals("number", StringComparison.OrdinalIgnoreCase)
                        && numberTypes.Contains(type))
                    {
                        result.Add(
                            new[]
                                {
                                    field.FieldName,
                                    field.DisplayName
                                });
                    }
                    if (fieldType.Equals("filter", StringComparison.OrdinalIgnoreCase) 
                        && filtersTypes.Contains(type))
                    {
                        result.Add(
                            new[]
                            {
                                field.FieldName,
                                field.DisplayName
                            });
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Lists each non-system business object that owns at least one layout, filtered by
        /// display-name prefix, as [TableRef, DisplayName] sorted by display name.
        /// businessObjectsTableRefs makes a table with several layouts appear once. A table
        /// rejected by the filters is not recorded, so it is fetched again for its next layout.
        /// </summary>
        public static IEnumerable<string[]> GetBusinessObjectsWithLayouts(
            ISessionContext context, string name)
        {
            var forms = Meta.Readonly.GetAll<ILayoutMetaData>(context);

            var businessObjectsTableRefs= new List<String>();

            var result = new List<string[]>();

            foreach (var form in forms)
            {
                if (!businessObjectsTableRefs.Contains(form.TableRef))
                {
                    var table = Meta.Readonly.Get<ITableMetaData>(form.TableRef, context);

                    if (table != null && !table.System)
                    {
                        if (string.IsNullOrWhiteSpace(name)
                            || table.DisplayName.StartsWith(name, StringComparison.OrdinalIgnoreCase))
                        {
                            result.Add(
                            new[]
                            {
                                table.TableRef,
                                table.DisplayName
                            });
                            businessObjectsTableRefs.Add(table.TableRef);
                        }
                    }
                }
            }

            // string.CompareTo is culture-sensitive, unlike the ordinal sort in
            // GetBriefValidationLists.
            result.Sort(
                (a, b) =>
                {
                    return a[1].CompareTo(b[1]);
                });

            return result;
        }

        /// <summary>
        /// Most recently modified validation lists whose TableRef exactly matches an existing
        /// business object (ordinal, case-sensitive). Like GetBriefBusinessObjectsFromBrief, the
        /// post-decrement test caps the result at ten entries.
        /// </summary>
        public static IEnumerable<BriefValidationList> GetBriefValidationListsEx(ISessionContext context)
        {
            var forms = Meta.Readonly.GetAllBrief<IValidationListDefinitionBrief>(context);

            var tables = Meta.Readonly.GetAllBrief<ITableMetaDataBrief>(context).ToList();

            var objects = new List<BriefValidationList>();

            int limit = 8;

            foreach (var form in forms.OrderByDescending(t => t.LastModified))
            {
                var tableRef = form.TableRef;

                // The table list is scanned once per list, and lists whose table is gone are
                // skipped before the limit test, so they do not use up the cap.
                var tableMatchingFormCount = tables.Count(table => table.TableRef.Equals(tableRef,StringComparison.Ordinal));

                if (tableMatchingFormCount == 0)
                {
                    continue;
                }

                objects.Add(new BriefValidationList
                {
                    id = form.RecId,
                    name = form.Name,
                    lastModDateTime = form.LastModified,
                    displayName = form.DisplayName
                });

                if (limit-- < 0)
                {
                    break;
                }
            }

            return objects;
        }

        /// <summary>
        /// Lazy projection of every validation list. ObjectDisplayName receives the same value as
        /// DisplayName, the list's own display name.
        /// </summary>
        public static IEnumerable<MinValidationList> GetMinValidationLists(ISessionContext context)
        {
            return Meta.Readonly.GetAll<IValidationListDefinition>(context).Select(
                o => new MinValidationList
                    {
                        RecId = o.RecId,
                        Name = o.Name,
                        DisplayName = o.DisplayName,
                        ObjectDisplayName = o.DisplayName,
                        IsBradalinOwned = o.IsBradalinOwned,
                        TableRef = o.TableRef
                    }
            );
        }

        /// <summary>
        /// Business objects minus those whose table name is a database view; ReportView objects are
        /// kept even when backed by a view. TableName is lowercased to match the lowercased names
        /// returned by GetViews. The view set is read once, before the lazy projection is
        /// enumerated.
        /// </summary>
        public static IEnumerable<MinBusinessObject> GetMinBusinessObjects(ISessionContext context)
        {
            var views = GetViews(context);
            return Meta.Readonly.GetAll<ITableMetaData>(context).Where(o => !views.Contains(o.TableName.ToLowerInvariant()) || o.ObjectType==ObjectType.ReportView).Select(
                o => new MinBusinessObject
                    {
                        Id = o.TableRef,
                        Name = o.DesignerName,
                        DisplayName = o.DisplayName,
                        PureValidationObject = o.PureValidationObject,
                        IsInChangeControl = o.IsInChangeControl,
                        IsBradalinOwned = o.IsBradalinOwned,
                        IsSystem = o.System
                    }
            );
        }

        /// <summary>
        /// Reads the names of all views from sys.views over a connection for this session. Names
        /// are lowercased into a set for case-insensitive membership tests.
        /// </summary>
        private static HashSet<string> GetViews(ISessionContext context)
        {
            using (Connection connection = new Connection(context))
            {
                var viewsReader = new Query
                {
                    Connection = connection
                };
                viewsReader.AddTable("sys.views");
                viewsReader.AddFields("Name");

                var result = new HashSet<string>();
                foreach (Record record in viewsReader)
                {
                    var name = (string)record.tf["Name"];
                    result.Add(name.ToLowerInvariant());
                }

                return result;
            }
        }

        /// <summary>
        /// Validation lists attached to an existing non-system business object, each with that
        /// object's display name, sorted ordinally by list name. The table lookup ignores case.
        /// </summary>
        public static IEnumerable<BriefValidationList> GetBriefValidationLists(ISessionContext context)
        {
            ITableMetaDataBrief tableMetadataBrief = null;  // used in Select below
            var tables = Meta.Readonly.GetAllBrief<ITableMetaDataBrief>(context).ToDictionary(
                t => t.TableRef,
                t => t,
                StringComparer.OrdinalIgnoreCase);

            // tableMetadataBrief is written by TryGetValue inside Where and read inside Select.
            // This pairs correctly because LINQ passes each list through Where and then Select
            // before taking the next, and ToList runs that pipeline here. Buffering or reordering
            // the pipeline would attach the wrong table to a list.
            var result = Meta.Readonly.GetAll<IValidationListDefinition>(context).Where(
                    v => tables.TryGetValue(v.TableRef, out tableMetadataBrief) && !tableMetadataBrief.System).Select(
                v => new BriefValidationList
                    {
                        id = v.RecId,
                        name = v.Name,
                        lastModDateTime = v.LastModified,
                        displayName = v.DisplayName,
                        description = v.Description,
                        displayFieldName = v.DisplayValue.FieldRef,
                        objectDisplayName = tableMetadataBrief.DisplayName,
                        isBradalinOwned = v.IsBradalinOwned,
                        tableRef = v.TableRef,
                        modifiedBy = v.ModifiedBy
                    }
            ).ToList();
            result.Sort((a, b) => string.Compare(a.name, b.name, StringComparison.Ordinal));

            return result;
        }

        /// <summary>
        /// Distinct validation lists used by the validated fields of tableRef; a list referenced by
        /// several fields is added once, keyed by RecId. objectDisplayName is the concatenation,
        /// with no separator, of the display names of the non-system tables whose lists carry that
        /// RecId.
        /// </summary>
        public static IEnumerable<BriefValidationList> GetBusinessObjectValidationList(string tableRef, ISessionContext context)
        {
            var table = Meta.Readonly.Get<TableMetaData>(tableRef, context);

            ITableMetaDataBrief tableMetadataBrief = null; //use in Select below

            var tables = Meta.Readonly.GetAllBrief<ITableMetaDataBrief>(context).ToDictionary(
                t => t.TableRef,
                t => t,
                StringComparer.OrdinalIgnoreCase);

            var result = new List<BriefValidationList>();

            foreach (KeyValuePair<string, ValidatedFieldMetaData> kv in table.ValidatedFields)
            {
                // Fields without a validator ref, and fields whose list cannot be loaded, are
                // skipped.
                var v = kv.Value?.ValidatorRef != null ? Meta.Readonly.Get<IValidationListDefinition>(kv.Value.ValidatorRef, context) : null;
                if (v != null)
                {
                    string recId = v.RecId;
                    List<BriefValidationList> existBy = result.Where(s => s.id == recId).ToList();
                    // Same captured-variable pattern as GetBriefValidationLists: Select reads the
                    // brief set by Where for the same element. Non-matching lists contribute empty
                    // strings to the join. All validation lists are loaded again for each
                    // validated field that resolves to a list.
                    var tableRefs = Meta.Readonly.GetAll<IValidationListDefinition>(context)
                                        .Where(list =>
                                            tables.TryGetValue(list.TableRef, out tableMetadataBrief) &&
                                            !tableMetadataBrief.System)
                                        .Select(list => list.RecId == recId ? tableMetadataBrief.DisplayName : "");
                    string tableRefsConcatination = String.Join("", tableRefs.ToArray());

                    if (existBy.Count == 0)
                    {
                        result.Add(new BriefValidationList
                        {
                            id = v.RecId,
                            name = v.Name,
                            lastModDateTime = v.LastModified,
                            displayName = v.DisplayName,
                            description = v.Description,
                            displayFieldName = v.DisplayValue?.FieldRef,
                            objectDisplayName = tableRefsConcatination,
                            isBradalinOwned = v.IsBradalinOwned,
                            tableRef = v.TableRef,
                            modifiedBy = v.ModifiedBy
                        });
                    }
                }
            }
            return result;
        }


        /// <summary>
        /// Convenience overload that queries strTable with an optional where condition and
        /// delegates with nListCols 2. Extra columns therefore appear only when bGetDetails is
        /// true.
        /// </summary>
        internal static IEnumerable<string[]> GetObjects(
            ISessionContext context, string strTable, string strKey, string strDisplay, Expression<Func<Record, bool>> cond,
            bool bGetDetails, DetailsInfo details)
        {
            var query1 = new Query();

            query1.AddTable(new QuerySyntax.Table(strTable));
            if (cond != null)
            {
                query1.AddWhere(cond);
            }
            return GetObjects(context, query1, strKey, strDisplay, bGetDetails, details, 2);
        }

        /// <summary>
        /// Generic list builder. Each row becomes a string array of key, display, optional plain
        /// columns from details.columnDetails, and then strings computed by details.details from
        /// the row's JSON definition. nCols fixes the array width. Rows of disabled-module objects
        /// and rows whose key is in the hidden-role cache entry are dropped, and the result is
        /// sorted by display text ignoring case.
        /// </summary>
        internal static IEnumerable<string[]> GetObjects(ISessionContext context, Query query, string strKey, string strDisplay, bool bGetDetails, DetailsInfo details, int nListCols)
        {
            var collection = new List<string[]>();

            using (IConnection connection = new Connection(context))
            {
                query.AddField(strKey);
                // The display field is added only when it differs from the key, so the same column
                // is not selected twice.
                if (strKey != strDisplay)
                {
                    query.AddField(strDisplay);
                }

                int nCols = 2;
                bool bFetchDetails = false;
                // With bGetDetails, every detail expression and every plain column is emitted, so
                // the width is 2 + details.Count + columnDetails.Count. Example:
                // GetAllBusinessObjects(true, ctx) uses BusinessObjects, which has three
                // expressions and no column list, giving five columns.
                if (bGetDetails)
                {
                    nCols += details.details.Count;
                    if (details.columnDetails != null)
                    {
                        foreach (var strCol in details.columnDetails)
                        {
                            query.AddField(strCol);
                        }
                        nCols += details.columnDetails.Count;
                    }
                    if (details.details.Count > 0)
                    {
                        bFetchDetails = true;
                        query.AddField(details.strDefinitionColName);
                    }
                }
                else if (nListCols > 2)
                {
                    // Without bGetDetails, an nListCols above 2 requests a fixed width. Plain
                    // columns are added one by one until that width is reached.
                    if (details.columnDetails != null)
                    {
                        foreach (var strCol in details.columnDetails)
                        {
                            nCols++;
                            query.AddField(strCol);
                            if (nCols == nListCols)
                            {
                                break;
                            }
                        }
                    }
                    // If plain columns did not reach the requested width, detail expressions are
                    // switched on. Example: nListCols 4 with one plain column leaves nCols at 3,
                    // so the definition column is fetched and nCols becomes 3 + details.Count (4
                    // for ValidationLists).
                    if (nListCols > nCols)
                    {
                        query.AddField(details.strDefinitionColName);
                        bFetchDetails = true;
                        bGetDetails = true;
                        nCols += details.details.Count;
                        if (nCols < nListCols)
                        {
                            nListCols = nCols;
                        }
                    }
                }

                // A detailsCriteria filter needs the parsed definition even when no detail columns
                // are shown, so the definition column is fetched anyway.
                if (!bFetchDetails && details.detailsCriteria != null)
                {
                    bFetchDetails = true;
                    query.AddField(details.strDefinitionColName);
                }

                query.Connection = connection;

                foreach (Record record in query)
                {
                    // Rows that carry a TableRef are checked against the module filter, so objects
                    // of disabled modules never appear.
                    if (record.HasQueryField("TableRef"))
                    {
                        var propValue = record.tf["TableRef"];

                        if (ModuleMetaDataFilter.Instance.IsDisabledObject(propValue, context))
                        {
                            continue;
                        }
                    }
                    string[] item;
                    if (bFetchDetails)
                    {
                        object meta;

                        // A definition that fails to parse leaves meta null instead of aborting
                        // the whole list.
                        try
                        {
                            meta = JsonReadWrite.JsonObject.JsonToObject(
                                details.typeMetaData,
                                record.tf[details.strDefinitionColName].FetchString());
                        }
                        catch
                        {
                            meta = null;
                        }

                        if (details.detailsCriteria != null)
                        {
                            // Compiled delegates are cached on the DetailsInfo. The descriptors
                            // are static and shared, so each expression is compiled once and
                            // reused by later calls.
                            if (details.detailsCriteriaCompiled == null)
                            {
                                details.detailsCriteriaCompiled = details.detailsCriteria.Compile();
                            }
                            // When a criteria filter is set, rows with an unparsable definition
                            // are dropped along with rows the criteria rejects.
                            if (meta == null || !details.detailsCriteriaCompiled(meta))
                            {
                                continue;
                            }
                        }

                        item = new string[nCols];
                        item[0] = record.tf[strKey];
                        item[1] = record.tf[strDisplay];
                        int nIndex = 2;
                        // Plain columns fill slots from index 2 upward and stop once the row is
                        // full.
                        if (nIndex < nCols)
                        {
                            if (details.columnDetails != null)
                            {
                                foreach (var strCol in details.columnDetails)
                                {
                                    item[nIndex++] = record.tf[strCol];
                                    if (nIndex == nCols)
                                    {
                                        break;
                                    }
                                }
                            }
                        }
                        if (nIndex < nCols)
                        {
                            if (details.detailsCompiled == null)
                            {
                                details.detailsCompiled =
                                    new List<Func<object, string>>();
                                foreach (var expression in details.details)
                                {
                                    details.detailsCompiled.Add(expression.Compile());
                                }
                            }
                            // When meta is null, the detail slots stay null instead of being
                            // filled.
                            if (meta != null)
                            {
                                foreach (var pFunc in details.detailsCompiled)
                                {
                                    item[nIndex] =
                                        pFunc(meta);
                                    nIndex++;
                                    if (nIndex == nCols)
                                    {
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // Without details, any extra width is filled only from columnDetails. This
                        // branch has nCols above 2 only when plain columns were added earlier.
                        item = new string[nCols];
                        item[0] = record.tf[strKey];
                        item[1] = record.tf[strDisplay];
                        if (nCols > 2)
                        {
                            int nIndex = 2;
                            foreach (var strCol in details.columnDetails)
                            {
                                item[nIndex++] = record.tf[strCol];
                                if (nIndex == nCols)
                                {
                                    break;
                                }
                            }
                        }
                    }

                    string[] metaData = new string[0];
                    // An application-session cache entry under the "_Hiderole_" key may list keys
                    // to hide. Without that entry, metaData stays an empty array and no row is
                    // hidden. The lookup runs for every row.
                    string condKey = (new HEAT.Cache.HeatCacheKey(HEAT.Cache.HeatCacheItemType.AppSession, context.ApplicationID().ToString(), "_Hiderole_")).ToString();
                    if (HEAT.Cache.HeatCacheController.Cache.Contains(condKey))
                    {
                        HEAT.Cache.HeatCacheController.Cache.TryGetValue<string[]>(condKey, out metaData);
                    }
                    if (!metaData.Contains(item[0]))
                    {
                        collection.Add(item);
                    }
                }
            }

            // Case-insensitive ordinal sort on the display column at index 1.
            collection.Sort(
                (f, s) =>
                    {
                        return String.Compare(f[1], s[1], StringComparison.OrdinalIgnoreCase);
                    });

            return collection;
        }

        /// <summary>
        /// All business objects from the table-definition store, keyed by TableRef and shown by
        /// DesignerName, with no filter. With bGetDetails each row is [TableRef, DesignerName,
        /// DisplayName, Description, "yes" or ""] via the BusinessObjects descriptor.
        /// </summary>
        public static IEnumerable<string[]> GetAllBusinessObjects(bool bGetDetails, ISessionContext ctx)
        {
            return AppDesignCtrl.GetObjects(
                ctx,
                "Bradalin_def_tables",
                "TableRef",
                "DesignerName",
                null,
                bGetDetails,
                BusinessObjects);
        }

        /// <summary>
        /// Creates or replaces the shelf entry for tableRef. The title expression is parsed against
        /// the table, and the stored entry is written from a new container holding only TableRef,
        /// DisplayName and the parsed expression. Change-log state is collected around the write
        /// and flushed on the same connection.
        /// </summary>
        public static void SaveMyShelfObject(
            ISessionContext ctx, string tableRef, string displayName, 
            string expression)
        {
            // The trimmed tableRef is used both for the existence lookup and as the stored
            // TableRef.
            var myShelfObject =
                Meta.Readonly.Get<IShelfObjectMetadata>(tableRef.Trim(), ctx);
            var myShelfContainer =
                new ShelfObjectMetadata();
            var parsedResult =
                ExpressionController.ParseExpression(
                    new ExpressionData()
                    {
                        Expression = expression,
                        TableRef = tableRef
                    }, ctx);
            
            myShelfContainer.CalculatedTitleExpression =
                parsedResult.Expression;
            myShelfContainer.TableRef = tableRef.Trim();
            myShelfContainer.DisplayName = displayName;
            Dictionary<String, ChangeLogState> changes = new Dictionary<string, ChangeLogState>();
            DataAccess da = new DataAccess();
            using (Connection connection = new Connection(ctx))
            {
                if (myShelfObject != null)
                {
                    // On update, the old XML must be read before Meta.Writable.Update and the new
                    // XML after it. The state joins changes only when logging is required.
                    ChangeLogState clState = ChangeLogHelper.IsChangeLogRequired(ctx, "update", myShelfContainer.TableRef, "bradalin_def_shelfobjects#", false);
                    if (clState.ToLog)
                    {
                        clState.OldXml = da.Get(connection, clState.Bo, clState.ObjectId);
                        changes.Add(myShelfContainer.TableRef, clState);
                    }

                    Meta.Writable.Update(myShelfContainer, ctx, connection);

                    if (clState.ToLog)
                    {
                        clState.NewXml = da.Get(connection, clState.Bo, clState.ObjectId);
                    }
                }
                else
                {
                    // On insert there is no prior record, so logging is checked after the insert
                    // and only the new XML is read. This state is added to changes whether or not
                    // ToLog is set.
                    Meta.Writable.Insert(myShelfContainer, ctx, connection);
                    ChangeLogState clState = ChangeLogHelper.IsChangeLogRequired(ctx, "insert", myShelfContainer.TableRef, "bradalin_def_shelfobjects#", false);
                    if (clState.ToLog)
                    {
                        clState.NewXml = da.Get(connection, clState.Bo, clState.ObjectId);
                    }
                    changes.Add(myShelfContainer.TableRef, clState);
                } 
                // LogChangeLog receives every collected state on the same connection that
                // performed the write.
                ChangeLogger.LogChangeLog(ctx, connection, changes);
            }
        }

        /// <summary>
        /// Deletes the shelf entry for the trimmed tableRef. Its XML is captured beforehand when
        /// change logging is required, and the change is logged on the same connection.
        /// </summary>
        public static void DeleteMyShelfObject(ISessionContext ctx, string tableRef)
        {
            var objectTableRef =
                tableRef.Trim();
            Dictionary<String, ChangeLogState> changes = new Dictionary<string, ChangeLogState>();
            DataAccess da = new DataAccess();
            ChangeLogState clState = ChangeLogHelper.IsChangeLogRequired(ctx, "delete", objectTableRef, "bradalin_def_shelfobjects#", false);
            using (Connection connection = new Connection(ctx))
            {
                if (clState.ToLog)
                {
                    // The old XML has to be read before the delete removes the record.
                    clState.OldXml = da.Get(connection, clState.Bo, clState.ObjectId);
                }
                changes.Add(objectTableRef, clState);
                Meta.Writable.Delete<ShelfObjectMetadata>(objectTableRef, ctx, connection);
                ChangeLogger.LogChangeLog(ctx, connection, changes);
            }
        }

        /// <summary>
        /// Returns the newest count rows of table by LastModDateTime, mapped to RecentItem using
        /// the given id and name columns. A null timestamp falls back to the current UTC time.
        /// LastModDate reads "Edited &lt;short date&gt; @ &lt;short time&gt;", formatted in the
        /// current culture.
        /// </summary>
        public static List<RecentItem> GetRecentItems(IConnection connection, int count, string table, string id, string name, string objectType, string type, string ex = null)
        {
            List<RecentItem> ret = new List<RecentItem>();

            var query1 = new Query { Connection = connection };
            query1.AddTable(new QuerySyntax.Table(table));
            query1.AddFields(id, name, "LastModDateTime");
            query1.AddOrderBy(x => x.tf["LastModDateTime"], OrderByDirection.Desc);
            query1.Top = count;

            foreach (Record r1 in query1)
            {
                // The fallback timestamp also drives the sort in
                // GetRecentItemForUserAndPermission, so such rows rank as newest.
                var dt = r1.tf["LastModDateTime"].FetchDateTime() ?? DateTime.UtcNow;
                ret.Add(new RecentItem() { Id = (String)r1.tf[id], DisplayName = (String)r1.tf[name], LastModDate = String.Format("Edited {0} @ {1}", dt.ToShortDateString(), dt.ToShortTimeString()), LastModDateTime = dt, ObjectType = objectType, Type = type });
            }
            return ret;
        }

        /// <summary>
        /// Merges recent users, roles, teams and contact groups. Each source contributes up to
        /// count items; the union is sorted newest first and cut to count. Example: count 5 gathers
        /// up to 20 items and keeps the five newest. A negative count skips the trim.
        /// </summary>
        public static object GetRecentItemForUserAndPermission( int count, ISessionContext context)
        {
            List<RecentItem> ret = new List<RecentItem>();
            IdentityStore store = new IdentityStore(context);
            using (DataLayer.Connection connection = new DataLayer.Connection(context))
            {
                ret.AddRange(AppDesignCtrl.GetRecentItems(connection, count, store.CurrentUserTableName, "RecId", "DisplayName", "User", store.CurrentUserTableRef));
                ret.AddRange(AppDesignCtrl.GetRecentItems(connection, count, "Bradalin_def_role", "RoleID", "DisplayName", "Role", "Roles#"));
                ret.AddRange(AppDesignCtrl.GetRecentItems(connection, count, "StandardUserTeam", "RecID", "Team", "Team", "StandardUserTeam#"));
                ret.AddRange(AppDesignCtrl.GetRecentItems(connection, count, "ContactGroup", "RecId", "Name", "Group", "ContactGroup#"));

                // The comparer compares s against f, which sorts in descending order.
                ret.Sort( (f, s) => s.LastModDateTime.CompareTo(f.LastModDateTime) );
                if (count >= 0 && ret.Count > count)
                {
                    ret.RemoveRange(count, ret.Count - count);
                }
            }
            return ret;
        }


        /// <summary>
        /// The first desirableCount users of the current user table, ordered by DisplayName
        /// ascending, as [LoginID, DisplayName].
        /// </summary>
        public static IEnumerable<string[]> GetRecentUsersWithLogin(int desirableCount, ISessionContext ctx)
        {
            var query =
                new ObjectQuery(ctx);
            var result =
                new List<string[]>();
            var tableRef =
                AuthorizationSaaS.CachedUserInfo.GetCurrentUserTable(ctx).TableRef;

            // The using disposes the connection assigned to query.Connection once all rows are
            // read.
            using (query.Connection = new Connection(ctx))
            {
                var table = query.AddTable(tableRef);
                query.AddFields(table.TableKey, "LoginID", "DisplayName");
                query.AddOrderBy(
                    r => r.tf["DisplayName"], OrderByDirection.Asc, true);
                // Top limits the row count to desirableCount.
                query.Top = desirableCount;
                foreach (var record in query)
                {
                    var item = new string[]
                    {
                        (string)record.of[table, "LoginID"],
                        (string)record.of[table, "DisplayName"]
                    };
                    result.Add(item);
                }
            }

            return result;
        }

        /// <summary>
        /// The most recently modified users of the current user table, as [RecId, DisplayName].
        /// </summary>
        public static IEnumerable<string[]> GetRecentUsers(int desirableCount, ISessionContext ctx)
        {
            var query =
                new ObjectQuery(ctx);
            var result =
                new List<string[]>();
            var tableRef =
                AuthorizationSaaS.CachedUserInfo.GetCurrentUserTable(ctx).TableRef;

            using (query.Connection = new Connection(ctx))
            {
                var table = query.AddTable(tableRef);
                query.AddFields(table.TableKey, "LoginId", "DisplayName");
                query.AddOrderBy(
                    r => r.tf["LastModDateTime"], OrderByDirection.Desc, true);
                query.Top = desirableCount;
                foreach (var record in query)
                {
                    var item = new string[]
                    {
                        (string)record.of[table, "RecId"],
                        (string)record.of[table, "DisplayName"]
                    };
                    result.Add(item);
                }
            }

            return result;
        }

        /// <summary>
        /// The most recently modified teams, as [RecId, Team].
        /// </summary>
        public static IEnumerable<string[]> GetRecentTeams(int desirableCount, ISessionContext ctx)
        {
            var query =
                new ObjectQuery(ctx);
            var result =
                new List<string[]>();

            using (query.Connection = new Connection(ctx))
            {
                var table = query.AddTable("StandardUserTeam#");
                query.AddFields(table.TableKey, "RecId", "Team");
                query.AddOrderBy(
                    r => r.tf["LastModDateTime"], OrderByDirection.Desc, true);
                query.Top = desirableCount;
                foreach (var record in query)
                {
                    var item = new string[]
                    {
                        (string)record.of[table, "RecId"],
                        (string)record.of[table, "Team"]
                    };
                    result.Add(item);
                }
            }

            return result;
        }

        /// <summary>
        /// The most recently modified contact groups, as [RecId, Name].
        /// </summary>
        public static IEnumerable<string[]> GetRecentGroups(int desirableCount, ISessionContext ctx)
        {
            var query =
                new ObjectQuery(ctx);
            var result =
                new List<string[]>();

            using (query.Connection = new Connection(ctx))
            {
                var table = query.AddTable("ContactGroup#");
                query.AddFields(table.TableKey, "RecId", "Name");
                query.AddOrderBy(
                    r => r.tf["LastModDateTime"], OrderByDirection.Desc, true);
                query.Top = desirableCount;
                foreach (var record in query)
                {
                    var item = new string[]
                    {
                        (string)record.of[table, "RecId"],
                        (string)record.of[table, "Name"]
                    };
                    result.Add(item);
                }
            }

            return result;
        }

        /// <summary>
        /// All validation lists, keyed by RecId and shown by Name. With getDetails, each row adds
        /// the list's DisplayName taken from its definition.
        /// </summary>
        public static IEnumerable<string[]> GetValidationLists(bool getDetails, ISessionContext context)
        {
            return GetObjects(
                context,
                "Bradalin_def_validation_lists",
                "RecId",
                "Name",
                (r => true),
                getDetails,
                ValidationLists);
        }

        /// <summary>
        /// All object matchings, keyed by Name and shown by DisplayName. With getDetails, two
        /// "Yes"/"No" columns follow for IsKB and IsUniversalSearch.
        /// </summary>
        public static IEnumerable<string[]> GetObjectMatchings(bool getDetails, ISessionContext context)
        {
            return GetObjects(
                context,
                "Bradalin_def_object_matching",
                "Name",
                "DisplayName",
                (r => true),
                getDetails,
                ObjectMatchings);
        }

        /// <summary>
        /// Each shelf entry as [TableRef, DisplayName, title expression printed back to text],
        /// using the pretty-print status of that entry's table.
        /// </summary>
        public static IEnumerable<string[]> GetShelfConfiguration(ISessionContext context)
        {
            var result = new List<string[]>();
            foreach (var shelf in Meta.Readonly.GetAll<IShelfObjectMetadata>(context))
            {
                result.Add(new string[]
                {
                    shelf.TableRef,
                    shelf.DisplayName,
                    ExpressionPrinter.ExpressionToString(
                        shelf.CalculatedTitleExpression,
                        context,
                        null,
                        80,
                        ExpressionHelper.GetPrettyPrintStatus(context, shelf.TableRef))
                });
            }

            return result;
        }

        /// <summary>
        /// Throws InvalidOperationException while form strRef is still referenced, which stops
        /// DeleteForm. Without a populated reverse index it loads every layout and checks modal
        /// forms, list-view preview forms, and form-view main and child-panel forms. It throws on
        /// the first hit with an HTML message naming the view, layout and object. With a populated
        /// index it queries the index instead.
        /// </summary>
        private static void CheckIfFormIsUsedInBusinessObjectLayouts(
            string strRef, ISessionContext sessionContext, IConnection connection)
        {
            var reverseContext =
                new MetaDataReverseIndexContext(sessionContext, connection);

            if (!MetaDataReverseIndex.IsPopulated(reverseContext))
            {
                var query = new Query();
                query.Connection = connection;
                query.AddTables("Bradalin_def_businessobjectlayouts");
                query.AddFields("Name");
                // Layout names are buffered first, so the layout loads below run only after the
                // query has been fully read.
                var layouts = new List<String>();
                foreach (Record record in query)
                {
                    layouts.Add(record.tf["Name"].FetchString());
                }
                foreach (var layoutName in layouts)
                {
                    var layout =
                        Meta.Readonly.Get<ILayoutMetaData>(layoutName, sessionContext);
                    if (layout.ModalForms != null)
                    {
                        foreach (var kv in layout.ModalForms)
                        {
                            // Null modal-form entries are skipped. kv.Key is a table ref whose
                            // designer name appears in the message.
                            if (kv.Value != null && (kv.Value.CreationForm == strRef || kv.Value.EditForm == strRef))
                            {
                                var table = Meta.Readonly.Get<ITableMetaData>(layout.TableRef, sessionContext);
                                var mtable = Meta.Readonly.Get<ITableMetaData>(kv.Key, sessionContext);
                                throw new InvalidOperationException(
                                    string.Format(
                                        CultureInfo.InvariantCulture,
                                        "Cannot delete form <b>{0}</b> because it is used in modal form <b>{1}</b> in layout <b>{2}</b> of business object <b>{3}</b>.",
                                        strRef, mtable.DesignerName, layoutName, table.DesignerName));
                            }
                        }
                    }
                    foreach (var view in layout.Views)
                    {
                        if (view is IListViewMetaData)
                        {
                            var listView = (IListViewMetaData)view;
                            if (listView.PreviewFormName == strRef)
                            {
                                var table = Meta.Readonly.Get<ITableMetaData>(layout.TableRef, sessionContext);
                                throw new InvalidOperationException(
                                    string.Format(
                                        CultureInfo.InvariantCulture,
                                        "Cannot delete form <b>{0}</b> because it is used in view <b>{1}</b> in layout <b>{2}</b> of business object <b>{3}</b>.",
                                        strRef, listView.Name, layoutName, table.DesignerName));
                            }
                            if (listView.PreviewForms != null)
                            {
                                foreach (var item in listView.PreviewForms)
                                {
                                    if (item.Form == strRef)
                                    {
                                        var table = Meta.Readonly.Get<ITableMetaData>(layout.TableRef, sessionContext);
                                        throw new InvalidOperationException(
                                            string.Format(
                                                CultureInfo.InvariantCulture,
                                                "Cannot delete form <b>{0}</b> because it is used in view <b>{1}</b> in layout <b>{2}</b> of business object <b>{3}</b>.",
                                                strRef, listView.Name, layoutName, table.DesignerName));
                                    }
                                }
                            }
                        }
                        else if (view is IFormViewMetaData)
                        {
                            var formView = (IFormViewMetaData)view;
                            if (formView.MainFormName == strRef)
                            {
                                var table = Meta.Readonly.Get<ITableMetaData>(layout.TableRef, sessionContext);
                                throw new InvalidOperationException(
                                    string.Format(
                                        CultureInfo.InvariantCulture,
                                        "Cannot delete form <b>{0}</b> because it is used in view <b>{1}</b> in layout <b>{2}</b> of business object <b>{3}</b>.",
                                        strRef, formView.Name, layoutName, table.DesignerName));

                            }
                            // Child panels map keys to main form names, and any value equal to
                            // strRef blocks the delete.
                            foreach (var item in formView.ChildPanels)
                            {
                                if (item.MainForms != null)
                                {
                                    foreach (var mainpair in item.MainForms.Values)
                                    {
                                        if (mainpair == strRef)
                                        {
                                            var table = Meta.Readonly.Get<ITableMetaData>(layout.TableRef, sessionContext);
                                            throw new InvalidOperationException(
                                                string.Format(
                                                    CultureInfo.InvariantCulture,
                                                    "Cannot delete list <b>{0}</b> because it is used in view <b>{1}</b> (panel <b>{4}</b>) in layout <b>{2}</b> of business object <b>{3}</b>.",
                                                    strRef, formView.Name, layoutName, table.DesignerName, item.DisplayName));
                                        }
                                    }
                                }
                            }
                        }
                    }

                }
            }
            else
            {
                // With a populated index, FindReferences returns null when nothing points at the
                // form. Any other result aborts the delete, with one line per reference in the
                // message.
                var res =
                    MetaDataReverseIndex.FindReferences(
                        MetaDataReverseIndex.BuildFormDefPoint(strRef, reverseContext), 
                        reverseContext);

                if (res != null)
                {
                    var sb =
                        new StringBuilder();
                    sb.Append(
                        String.Format(
                            "Form {0} referenced in ",
                            strRef));
                    foreach (var reference in res)
                    {
                        sb.AppendLine(
                            String.Format(
                                "{0}, ",
                                reference.GetHumanReadableText(
                                    reverseContext, "FormMetaData",
                                            ObjectMatchingController.GetObjectMatchingText)));
                    }

                    throw new InvalidOperationException(sb.ToString());
                }
            }
        }

        /// <summary>
        /// Deletes form strRef after checks run in this order: reference check, transaction id,
        /// load, delete-permission validation, and a refusal when it is the table's default modal
        /// form. The form and any rule override keyed by table and form name are then deleted.
        /// Thumbnails for the form's revision are removed unless the metadata validator is the
        /// caller, and the owning table definition is saved again. Returns the deleted definition.
        /// </summary>
        public static IFormMetaData DeleteForm(string strRef, ISessionContextEx ctx)
        {
            FormMetaData formDef;
            using (var connection = new Connection(ctx))
            {
                CheckIfFormIsUsedInBusinessObjectLayouts(strRef, ctx, connection);

                ChangeLogger.SetTxIdInSessionContext(ctx);

                formDef = Meta.Readonly.Get<FormMetaData>(
                    strRef,
                    ctx,
                    connection);

                var tableRef = formDef.TableRef;

                MetaDataPermissionsController.ValidateMetaPermissions(
                    formDef,
                    null,
                    tableRef,
                    Op.Delete,
                    ctx,
                    connection
                    );

                var table = Meta.Readonly.Get<ITableMetaData>(tableRef, ctx);
                // A form set as the business object's default ModalForm cannot be deleted. The
                // name is compared ignoring case, separately from the layout scan.
                if (table != null && table.ModalForm != null && table.ModalForm.Equals(strRef, StringComparison.InvariantCultureIgnoreCase))
                {
                    throw new InvalidOperationException(
                        String.Format(
                            CultureInfo.InvariantCulture,
                            "Cannot delete form <b>{0}</b> because it is used in default form of business object <b>{1}</b>.",
                            strRef, table.DesignerName));
                }

                Meta.Writable.Delete<FormMetaData>(strRef, ctx, connection);
                //In case when business object created from scratch and try to delete it form - it don't have revision and just don't exist
                var formRecId = Meta.CreateId(formDef.TableRef, strRef);
                // The override id comes from Meta.CreateId over the table ref and form name, the
                // same pair CloneForm passes to Meta.Get.
                if (Meta.Readonly.Get<RuleOverrideMetaData>(formRecId, ctx, connection) != null)
                {
                    Meta.Writable.Delete<RuleOverrideMetaData>(formRecId, ctx, connection);
                }
                
                // Thumbnails are kept when the source recorded on the session is the metadata
                // validator.
                if (ChangeLogger.GetSourceInfoFromSessionContext(ctx).Source != ChangeLogger.MetadataValidator)
                {
                    ThumbnailManager.Instance.DeleteThumbsFromDBByRevision(formDef.Revision, connection);
                }

                // The table is reloaded on the same connection and written back after the form
                // delete.
                TableMetaData tableDef = Meta.Readonly.Get<TableMetaData>(tableRef, ctx, connection);
                Meta.Writable.Update(tableDef, ctx, connection);
            }
            return formDef;    
        }

        /// <summary>
        /// Sets a form's description, clears IsOutOfTheBox, saves the form, then writes the owning
        /// table definition again. The form is read through Meta.Writable.
        /// </summary>
        public static void UpdateFormDescription(
            string strRef, 
            string description,
            DataLayer.ISessionContext ctx)
        {
            FormMetaData formDef =
                Meta.Writable.Get<FormMetaData>(
                    strRef,
                    ctx);

            string table  = formDef.TableRef;

            /** Assign new properties. */
            formDef.Description = description;
            formDef.IsOutOfTheBox = false;

            Meta.Writable.Update(
                formDef,
                ctx);

            var tableDef =
                Meta.Readonly.Get<TableMetaData>(
                    table,
                    ctx);

            Meta.Writable.Update(
                tableDef,
                ctx);
        }

        /// <summary>
        /// Sets the commonly-used flag and saves the form and its table; IsOutOfTheBox is left
        /// unchanged. Returns the updated form.
        /// </summary>
        public static IFormMetaData UpdateFormCommonlyUsed(
            string strRef,
            bool commonlyUsed,
            DataLayer.ISessionContext ctx)
        {
            FormMetaData formDef =
                Meta.Writable.Get<FormMetaData>(
                    strRef,
                    ctx);

            string table = formDef.TableRef;

            /** Assign new properties. */
            formDef.IsCommonlyUsed = commonlyUsed;

            Meta.Writable.Update(
                formDef,
                ctx);

            var tableDef =
                Meta.Readonly.Get<TableMetaData>(
                    table,
                    ctx);

            Meta.Writable.Update(
                tableDef,
                ctx);

            return formDef;
        }

        /// <summary>
        /// Grid counterpart of UpdateFormDescription, including the IsOutOfTheBox reset.
        /// </summary>
        public static void UpdateGridDescription(
            string strRef,
            string description,
            DataLayer.ISessionContext ctx)
        {
            GridMetaData gridDef =
                Meta.Writable.Get<GridMetaData>(
                    strRef,
                    ctx);

            string table = gridDef.TableRef;

            /** Assign new properties. */
            gridDef.Description = description;
            gridDef.IsOutOfTheBox = false;

            Meta.Writable.Update(
                gridDef,
                ctx);

            var tableDef =
                Meta.Readonly.Get<TableMetaData>(
                    table,
                    ctx);

            Meta.Writable.Update(
                tableDef,
                ctx);
        }

        /// <summary>
        /// Grid counterpart of UpdateFormCommonlyUsed; it returns the owning table ref instead of
        /// the grid.
        /// </summary>
        public static string UpdateGridCommonlyUsed(
            string strRef,
            bool commonlyUsed,
            DataLayer.ISessionContext ctx)
        {
            GridMetaData gridDef =
                Meta.Writable.Get<GridMetaData>(
                    strRef,
                    ctx);

            string table = gridDef.TableRef;

            /** Assign new properties. */
            gridDef.IsCommonlyUsed = commonlyUsed;

            Meta.Writable.Update(
                gridDef,
                ctx);

            var tableDef =
                Meta.Readonly.Get<TableMetaData>(
                    table,
                    ctx);

            Meta.Writable.Update(
                tableDef,
                ctx);

            return table;
        }

        /// <summary>
        /// Copies form originalName to newName on the same table. A UserInterfaceException is
        /// raised when newName already exists. The original's rule override is copied under the new
        /// key and the table definition is saved again. connection defaults to null and is passed
        /// to every metadata call.
        /// </summary>
        public static IFormMetaData CloneForm(
            string originalName,
            string newName,
            ISessionContext sessionContext,
            IConnection connection = null)
        {
            var form =
                Meta.Readonly.Get<FormMetaData>(
                    newName,
                    sessionContext,
                    connection);

            if (form != null)
            {
                throw new UserInterfaceException(S._E(String.Format("Form with the name {0} already exists.", newName)));
            }
                

            var originalForm =
                Meta.Writable.Get<FormMetaData>(
                    originalName,
                    sessionContext,
                    connection);
                
            var table =
                originalForm.TableRef;

            var newForm =
                (FormMetaData)originalForm.Clone();
            // The copy takes newName as both its DisplayName and its Name; the original's display
            // name is not kept.
            newForm.DisplayName = newName;
            newForm.Name = newName;

            Meta.Writable.Insert<FormMetaData>(
                    newForm,
                    sessionContext,
                    connection);

            var ruleOverride =
                Meta.Get<RuleOverrideMetaData>(
                    Meta.Writable, originalForm.TableRef, originalName, sessionContext, connection);
            if (ruleOverride != null)
            {
                // The loaded override is re-keyed to newName and then inserted, producing a
                // separate record for the new form.
                ruleOverride.OverrideKey = newName;
                Meta.Writable.Insert<RuleOverrideMetaData>(
                    ruleOverride,
                    sessionContext,
                    connection);
            }

            var tableDef =
                Meta.Readonly.Get<TableMetaData>(
                    table,
                    sessionContext,
                    connection);

            Meta.Writable.Update(
                tableDef,
                sessionContext,
                connection);
            
            return newForm;
        }

        /// <summary>
        /// Grid counterpart of CloneForm, without a rule-override copy.
        /// </summary>
        public static IGridMetaData CloneGrid(
            string originalName,
            string newName,
            ISessionContext sessionContext,
            IConnection connection = null)
        {

            var grid =
                Meta.Readonly.Get<GridMetaData>(
                    newName,
                    sessionContext,
                    connection);

            if (grid != null)
            {
                throw new UserInterfaceException(S._E(String.Format("List with the name {0} already exists.", newName)));
            }

            var originalGrid =
                Meta.Writable.Get<GridMetaData>(
                    originalName,
                    sessionContext,
                    connection);

            var table =
                originalGrid.TableRef;

            var newGrid =
                (GridMetaData)originalGrid.Clone();
            newGrid.DisplayName = newName;
            newGrid.Name = newName;

            Meta.Writable.Insert<GridMetaData>(
                    newGrid,
                    sessionContext,
                    connection);

            var tableDef =
                Meta.Readonly.Get<TableMetaData>(
                    table,
                    sessionContext,
                    connection);

            Meta.Writable.Update(
                tableDef,
                sessionContext,
                connection);

            return newGrid;
        }

        /// <summary>
        /// Same two-path reference check as for forms. It inspects list-view GridName and form-view
        /// child-panel GridName.
        /// </summary>
        private static void CheckIfGridIsUsedInBusinessObjectLayouts(
            string strRef, ISessionContext sessionContext, IConnection connection)
        {
            var reverseContext =
                new MetaDataReverseIndexContext(sessionContext, connection);

            if (!MetaDataReverseIndex.IsPopulated(reverseContext))
            {
                Query query = new Query();
                query.Connection = connection;
                query.AddTables("Bradalin_def_businessobjectlayouts");
                query.AddFields("Name");
                List<String> layouts = new List<String>();
                foreach (Record r in query)
                {
                    layouts.Add(r.tf["Name"].FetchString());
                }
                foreach (String layoutName in layouts)
                {
                    ILayoutMetaData layout =
                        Meta.Readonly.Get<ILayoutMetaData>(layoutName, sessionContext);

                    foreach (var view in layout.Views)
                    {
                        if (view is IListViewMetaData)
                        {
                            IListViewMetaData listView =
                                view as IListViewMetaData;
                            if (listView.GridName == strRef)
                            {
                                var table = Meta.Readonly.Get<ITableMetaData>(layout.TableRef, sessionContext);
                                throw new InvalidOperationException(
                                    string.Format(
                                        CultureInfo.InvariantCulture,
                                        "Cannot delete list <b>{0}</b> because it is used in view <b>{1}</b> in layout <b>{2}</b> of business object <b>{3}</b>.",
                                        strRef, listView.Name, layoutName, table.DesignerName));
                            }
                        }
                        else if (view is IFormViewMetaData)
                        {
                            IFormViewMetaData formView =
                                view as IFormViewMetaData;
                            foreach (var item in formView.ChildPanels)
                            {
                                if (item.GridName == strRef)
                                {
                                    var table = Meta.Readonly.Get<ITableMetaData>(layout.TableRef, sessionContext);
                                    throw new InvalidOperationException(
                                        string.Format(
                                            CultureInfo.InvariantCulture,
                                            "Cannot delete list <b>{0}</b> because it is used in view <b>{1}</b> in layout <b>{2}</b> of business object <b>{3}</b>.",
                                            strRef, formView.Name, layoutName, table.DesignerName));
                                }
                            }
                        }
                    }

                }
            }
            else
            {
                var res =
                    MetaDataReverseIndex.FindReferences(
                        MetaDataReverseIndex.BuildGridDefPoint(strRef, reverseContext),
                        reverseContext);

                if (res != null)
                {
                    var sb =
                        new StringBuilder();
                    sb.Append(
                        String.Format(
                            "Grid {0} referenced in ",
                            strRef));
                    foreach (var reference in res)
                    {
                        sb.AppendLine(
                            String.Format(
                                "{0}, ",
                                reference.GetHumanReadableText(
                                    reverseContext, "GridMetaData",
                                            ObjectMatchingController.GetObjectMatchingText)));
                    }

                    throw new InvalidOperationException(sb.ToString());
                }
            }
        }

        /// <summary>
        /// Grid counterpart of DeleteForm: reference check, transaction id, load, delete-permission
        /// validation, delete, thumbnail cleanup unless run by the metadata validator, then the
        /// table definition is saved again. There is no default-form check and no rule-override
        /// cleanup.
        /// </summary>
        public static IGridMetaData DeleteGrid(string strRef, ISessionContextEx ctx)
        {
            GridMetaData gridDef;
            using (var connection = new Connection(ctx))
            {
                CheckIfGridIsUsedInBusinessObjectLayouts(strRef, ctx, connection);

                ChangeLogger.SetTxIdInSessionContext(ctx);

                gridDef = Meta.Readonly.Get<GridMetaData>(
                    strRef,
                    ctx,
                    connection);

                var tableRef = gridDef.TableRef;

                MetaDataPermissionsController.ValidateMetaPermissions(
                    gridDef,
                    null,
                    tableRef,
                    Op.Delete,
                    ctx,
                    connection
                    );

                Meta.Writable.Delete<GridMetaData>(strRef, ctx, connection);


                if (ChangeLogger.GetSourceInfoFromSessionContext(ctx).Source != ChangeLogger.MetadataValidator)
                {
                    ThumbnailManager.Instance.DeleteThumbsFromDBByRevision(gridDef.Revision, connection);
                }

                TableMetaData tableDef = Meta.Readonly.Get<TableMetaData>(tableRef, ctx, connection);
                Meta.Writable.Update(tableDef, ctx, connection);
            }

            return gridDef;
        }

        /// <summary>
        /// Records errMsg on result when collectErrors is true; otherwise throws an
        /// ApplicationException carrying it.
        /// </summary>
        private static void CollectResultMessage(bool collectErrors, SyncResult result, string errMsg)
        {
            if (collectErrors)
            {
                result.AddError(errMsg);
            }
            else
            {
                throw new ApplicationException(errMsg);
            }
        }

        /// <summary>
        /// Deletes business object strRef through BoMetadataController, which reports problems in
        /// result. The return value is result.Ok, so result must not be null here.
        /// </summary>
        public static bool DeleteObjectNewImplementation(string strRef, ISessionContext context, SyncResult result, IConnection connection)
        {
            BoMetadataController metadataController = new BoMetadataController(context, connection, false);
            metadataController.DeleteBo(strRef, result);
            return result.Ok;
        }

        /// <summary>
        /// Dispatches on BoMetadataController.EnableNewBoHandling. In the new path a null result is
        /// replaced by one with Ok true, and any errors it gathers are joined with newlines and
        /// thrown as an ApplicationException. A caller-supplied result receives the errors instead.
        /// </summary>
        public static bool DeleteObject(
            string strRef, ISessionContext context, SyncResult result)
        {
            if (!BoMetadataController.EnableNewBoHandling)
            {
                return DeleteObjectOldImplementation(strRef, context, result, null);
            }
            using (Connection connection = new Connection(context))
            {
                var resultData = result ?? new SyncResult() { Ok = true };
                bool returnValue = DeleteObjectNewImplementation(strRef, context, resultData, connection);
                if (result == null && resultData.Errors.Any())
                {
                    var sb = new StringBuilder();
                    foreach (var s in resultData.Errors)
                    {
                        sb.Append(s).Append("\n");
                    }
                    throw new ApplicationException(sb.ToString());
                }
                return returnValue;
            }
        }

        /// <summary>
        /// Same dispatch using the caller's connection, except result is passed on as given, with
        /// no null substitution.
        /// </summary>
        public static bool DeleteObject(
            string strRef, ISessionContext context,  SyncResult result, IConnection connection)
        {
            if (!BoMetadataController.EnableNewBoHandling)
            {
                return DeleteObjectOldImplementation(strRef, context, result, connection);
            }
            return DeleteObjectNewImplementation(strRef, context, result, connection);
        }


        /// <summary>
        /// Returns false for an unknown table. Under the InitialSetup session perk any existing
        /// table may be deleted; otherwise only tables that are neither System nor IsBradalinOwned.
        /// </summary>
        private static bool TableDeleteAllowed(string strRef, ISessionContext ctx)
        {
            var table = Meta.Readonly.Get<ITableMetaData>(strRef, ctx);

            if (table == null)
            {
                return false;
            }

            return ctx.SessionPerks() == SessionPerks.InitialSetup // Special case for import
                || (!table.System && !table.IsBradalinOwned);
        }

        /// <summary>
        /// True only when the AdminsAreSuperUsers setting parses as true and
        /// Authorization.CanRunAdminTool accepts the session. A missing or unparsable value leaves
        /// bSuperAdmin false.
        /// </summary>
        public static bool IsSuperAdmin(ISessionContext sc)
        {
            bool bSuperAdmin;
            // this is read every time to make it possible to change the setting without restart of the web site
            Boolean.TryParse(System.Configuration.ConfigurationManager.AppSettings["AdminsAreSuperUsers"], out bSuperAdmin);
            if (bSuperAdmin && !Authorization.CanRunAdminTool(sc))
            {
                // but query the role membership only if we need to
                return false;
            }
            return bSuperAdmin;
        }

        public static IEnumerable<IGanttChartMetaDataBrief> GetAllGanttCharts(ISessionContext sessionContext)
        {
            return Meta.Readonly.GetAllBrief<IGanttChartMetaDataBrief>(sessionContext);
        }

        /// <summary>
        /// Loads a Gantt chart for editing. A blank name returns a new GanttChartMetaData with the
        /// other members null. Otherwise the milestone and task expressions are printed to text.
        /// TextData receives the composite relationship labels, the predecessor and successor
        /// relationship keys when dependency is on, and the edit-form names.
        /// </summary>
        public static GanttChartEditData GetGanttChart(string ganttChartName, ISessionContext sessionContext)
        {
            var result = new GanttChartEditData();
            if (string.IsNullOrWhiteSpace(ganttChartName))
            {
                result.GanttChartData = new GanttChartMetaData();
            }
            else
            {
                result.GanttChartData = Meta.Readonly.Get<IGanttChartMetaData>(ganttChartName, sessionContext);

                result.ExpressionsTextMilestone = new List<string>();
                foreach (var e in result.GanttChartData.MilestoneExpressions)
                {
                    string expressionText = ExpressionPrinter.ExpressionToString(
                                    e,
                                    sessionContext,
                                    null,
                                    80,
                                    ExpressionHelper.GetPrettyPrintStatus(sessionContext, result.GanttChartData.MilestoneTableRef));
                    result.ExpressionsTextMilestone.Add(expressionText);
                }
                result.ExpressionsTextTask = new List<string>();
                foreach (var e in result.GanttChartData.TaskExpressions)
                {
                    string expressionText = ExpressionPrinter.ExpressionToString(
                                    e,
                                    sessionContext,
                                    null,
                                    80,
                                    ExpressionHelper.GetPrettyPrintStatus(sessionContext, result.GanttChartData.TaskTableRef));
                    result.ExpressionsTextTask.Add(expressionText);
                }

                var mainTableMeta =
                    Meta.Readonly.Get<ITableMetaData>(result.GanttChartData.TableRef, sessionContext);
                var milestoneTableMeta =
                    Meta.Readonly.Get<ITableMetaData>(result.GanttChartData.MilestoneTableRef, sessionContext);
                var taskTableMeta =
                    Meta.Readonly.Get<ITableMetaData>(result.GanttChartData.TaskTableRef, sessionContext);
                result.TextData = new Dictionary<string, string>();
                // Only the relationship whose key equals MilestoneRelationship is used; its label
                // follows RelationshipFormat with the milestone table ref.
                foreach (string k in mainTableMeta.Relationships.Keys)
                {
                    if (k == result.GanttChartData.MilestoneRelationship)
                    {
                        var relationship = mainTableMeta.Relationships[k];
                        result.TextData.Add("MilestoneComposite", string.Format(GanttChartEditData.RelationshipFormat, result.GanttChartData.MilestoneTableRef, relationship.DesignerName, relationship.ThereRequired ? "" : "0.."));
                        break;
                    }
                }
                foreach (string k in milestoneTableMeta.Relationships.Keys)
                {
                    if (k == result.GanttChartData.TaskRelationship)
                    {
                        var relationship = milestoneTableMeta.Relationships[k];
                        result.TextData.Add("TaskComposite", string.Format(GanttChartEditData.RelationshipFormat, result.GanttChartData.TaskTableRef, relationship.DesignerName, relationship.ThereRequired ? "" : "0.."));
                        break;
                    }
                }
                // With task dependency on, self-relationships of the task table whose tag equals
                // the stored successor or predecessor tag put their relationship key into
                // TextData. Dictionary.Add throws if two such relationships match the same tag.
                if (result.GanttChartData.IsTaskDependent)
                {
                    foreach (string k in taskTableMeta.Relationships.Keys)
                    {
                        var relatedTableRef = k.TableRefFromRelationshipKey();
                        if (result.GanttChartData.TaskTableRef != relatedTableRef)
                        {
                            continue;
                        }
                        string tag = k.RelationshipTagFromRelationshipKey();
                        var relationship = taskTableMeta.Relationships[k];
                        if (relationship.Tag == result.GanttChartData.TaskSuccessorTag)
                        {
                            result.TextData.Add("TaskSuccessor", k);
                        }
                        if (relationship.Tag == result.GanttChartData.TaskPredecessorTag)
                        {
                            result.TextData.Add("TaskPredecessor", k);
                        }
                    }
                }
                // The milestone table gets the same treatment as the task table, driven by
                // IsMilestoneDependent and the milestone tags.
                if (result.GanttChartData.IsMilestoneDependent)
                {
                    foreach (string k in milestoneTableMeta.Relationships.Keys)
                    {
                        var relatedTableRef = k.TableRefFromRelationshipKey();
                        if (result.GanttChartData.MilestoneTableRef != relatedTableRef)
                        {
                            continue;
                        }
                        string tag = k.RelationshipTagFromRelationshipKey();
                        var relationship = milestoneTableMeta.Relationships[k];
                        if (relationship.Tag == result.GanttChartData.MilestoneSuccessorTag)
                        {
                            result.TextData.Add("MilestoneSuccessor", k);
                        }
                        if (relationship.Tag == result.GanttChartData.MilestonePredecessorTag)
                        {
                            result.TextData.Add("MilestonePredecessor", k);
                        }
                    }
                }
                if (!string.IsNullOrWhiteSpace(result.GanttChartData.MilestoneEditFormName))
                {
                    var form = Meta.Readonly.Get<IFormMetaData>(result.GanttChartData.MilestoneEditFormName, sessionContext);
                    if (form != null)
                    {
                        // The form label falls back to Name when DisplayName is blank. An edit
                        // form that no longer exists adds no entry.
                        result.TextData.Add("MilestoneFormName", string.IsNullOrWhiteSpace(form.DisplayName) ? form.Name : form.DisplayName);
                    }
                }
                if (!string.IsNullOrWhiteSpace(result.GanttChartData.TaskEditFormName))
                {
                    var form = Meta.Readonly.Get<IFormMetaData>(result.GanttChartData.TaskEditFormName, sessionContext);
                    if (form != null)
                    {
                        result.TextData.Add("TaskFormName", string.IsNullOrWhiteSpace(form.DisplayName) ? form.Name : form.DisplayName);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Creates or overwrites the Gantt chart named in newGanttChartData. A new chart must not
        /// already exist and starts with IsInChangeControl false and IsBradalinOwned true; an
        /// existing chart is loaded through Meta.Writable. All settings are copied,
        /// ValidateGanttChartExpressions rebuilds the expression-bearing values, and the chart is
        /// inserted or updated.
        /// </summary>
        public static void SaveGanttChart(IGanttChartMetaData newGanttChartData, bool isNew, ISessionContextEx sessionContext)
        {
            GanttChartMetaData gc;
            if (isNew)
            {
                // A name that is already taken is refused with a UserInterfaceException before
                // anything is built.
                if (Meta.Readonly.Get<IGanttChartMetaData>(newGanttChartData.GanttChartName, sessionContext) != null)
                {
                    throw new UserInterfaceException(S._E("Gantt Chart with name {0} is already exists", newGanttChartData.GanttChartName));
                }
                gc = new GanttChartMetaData();
                gc.IsInChangeControl = false;
                gc.IsBradalinOwned = true;
                gc.GanttChartName = newGanttChartData.GanttChartName;
            }
            else
            {
                gc = Meta.Writable.Get<GanttChartMetaData>(newGanttChartData.GanttChartName, sessionContext);
            }
            gc.TableRef = newGanttChartData.TableRef;
            gc.DisplayName = newGanttChartData.DisplayName;
            gc.Description = newGanttChartData.Description;

            gc.MilestoneLabel = newGanttChartData.MilestoneLabel;
            gc.MilestoneTableRef = newGanttChartData.MilestoneTableRef;
            gc.MilestoneEditFormName = newGanttChartData.MilestoneEditFormName;
            gc.MilestoneRelationship = newGanttChartData.MilestoneRelationship;
            gc.MilestonePredecessorTag = newGanttChartData.MilestonePredecessorTag;
            gc.MilestoneSuccessorTag = newGanttChartData.MilestoneSuccessorTag;
            gc.IsMilestoneDependent = newGanttChartData.IsMilestoneDependent;
            gc.MilestoneStartDateFieldRef = newGanttChartData.MilestoneStartDateFieldRef;
            gc.MilestoneEndDateFieldRef = newGanttChartData.MilestoneEndDateFieldRef;
            gc.MilestonePercentCompleteFieldRef = newGanttChartData.MilestonePercentCompleteFieldRef;
            gc.MilestoneSequenceOrderFieldRef = newGanttChartData.MilestoneSequenceOrderFieldRef;
            
            gc.MilestoneSubject = newGanttChartData.MilestoneSubject;
            gc.MilestoneImage = newGanttChartData.MilestoneImage;
            // The popup body is not copied from the input; it is set to null before the parse
            // below.
            gc.MilestonePopupBody = null;
            // The expression list is emptied before ValidateGanttChartExpressions hands it to the
            // parser.
            gc.MilestoneExpressions.Clear();

            gc.TaskLabel = newGanttChartData.TaskLabel;
            gc.TaskTableRef = newGanttChartData.TaskTableRef;
            gc.TaskEditFormName = newGanttChartData.TaskEditFormName;
            gc.TaskRelationship = newGanttChartData.TaskRelationship;
            gc.TaskPredecessorTag = newGanttChartData.TaskPredecessorTag;
            gc.TaskSuccessorTag = newGanttChartData.TaskSuccessorTag;
            gc.IsTaskDependent = newGanttChartData.IsTaskDependent;
            gc.TaskStartDateFieldRef = newGanttChartData.TaskStartDateFieldRef;
            gc.TaskEndDateFieldRef = newGanttChartData.TaskEndDateFieldRef;
            gc.TaskPercentCompleteFieldRef = newGanttChartData.TaskPercentCompleteFieldRef;

            gc.TaskSubject = newGanttChartData.TaskSubject;
            gc.TaskRightLabel = newGanttChartData.TaskRightLabel;
            gc.TaskPopupBody = null;
            gc.TaskExpressions.Clear();
            
            ValidateGanttChartExpressions(gc, sessionContext);

            // The transaction id is set after validation, immediately before the insert or update.
            ChangeLogger.SetTxIdInSessionContext(sessionContext);
            if (isNew)
            {
                Meta.Writable.Insert(
                    gc, sessionContext);
            }
            else
            {
                Meta.Writable.Update(
                    gc, sessionContext);
            }
        }

        /// <summary>
        /// Deletes the chart unless the populated reverse index finds references. In that case the
        /// message lists at most five, followed by "and N more references"; seven references give
        /// five lines plus "and 2 more". With an unpopulated index the chart is deleted without a
        /// reference check. On success, Referenced is false.
        /// </summary>
        public static GanttChartDeleteData DeleteGanttChart(string ganttChartName, ISessionContextEx sessionContext)
        {
            using (var connection = new Connection(sessionContext))
            {
                var rContext = new MetaDataReverseIndexContext(sessionContext, connection);
                if (MetaDataReverseIndex.IsPopulated(rContext))
                {
                    var data =
                        MetaDataReverseIndex.FindReferences(
                            MetaDataReverseIndex.BuildGanttChartDataDefPoint(ganttChartName, rContext), rContext);
                    if (data != null)
                    {
                        var sb = new StringBuilder();
                        sb.AppendLine(S._S("Gantt Chart '{0}' is referenced in ", ganttChartName));
                        var index = 0;
                        foreach (var refer in data)
                        {
                            if (index == 5)
                            {
                                break;
                            }
                            sb.AppendLine(S._S("\r\n{0}", refer.GetHumanReadableText(rContext, "Data", ObjectMatchingController.GetObjectMatchingText)));
                            index++;
                        }
                        // Count() enumerates the references again to compute the remainder.
                        if (data.Count() > 5)
                        {
                            sb.AppendLine(S._S("\r\n and {0} more references", data.Count() - 5));
                        }
                        throw new UserInterfaceException(S._E(sb.ToString()));
                    }
                }
                ChangeLogger.SetTxIdInSessionContext(sessionContext);

                Meta.Writable.Delete<GanttChartMetaData>(ganttChartName, sessionContext, connection);
            }

            var result = new GanttChartDeleteData();
            result.GanttChartName = ganttChartName;
            result.Referenced = false;

            return result;
        }

        /// <summary>
        /// Passes the milestone Body, Subject and Image, then the task Body, Subject and
        /// RightLabel, through QuickActionsHelper.ParseExpressions against the matching table ref.
        /// The chart's expression list goes along with them. Each value is read back by the same
        /// key it was put under, so the dictionary keys must stay in step with the reads.
        /// </summary>
        private static void ValidateGanttChartExpressions(GanttChartMetaData ganttChart, ISessionContext sessionContext)
        {
            var values = new Dictionary<string, object>()
                            {
                                { "Body", ganttChart.MilestonePopupBody },
                                { "Subject", ganttChart.MilestoneSubject },
                                { "Image", ganttChart.MilestoneImage }
                            };

            var newValues = QuickActionsHelper.ParseExpressions(
                                    ganttChart.MilestoneTableRef,
                                    null,
                                    values,
                                    ganttChart.MilestoneExpressions,
                                    sessionContext);

            ganttChart.MilestonePopupBody = newValues["Body"];
            ganttChart.MilestoneSubject = newValues["Subject"];
            ganttChart.MilestoneImage = newValues["Image"];

            values = new Dictionary<string, object>()
                            {
                                { "Body", ganttChart.TaskPopupBody },
                                { "Subject", ganttChart.TaskSubject },
                                { "RightLabel", ganttChart.TaskRightLabel }
                            };

            newValues = QuickActionsHelper.ParseExpressions(
                                    ganttChart.TaskTableRef,
                                    null,
                                    values,
                                    ganttChart.TaskExpressions,
                                    sessionContext);

            ganttChart.TaskPopupBody = newValues["Body"];
            ganttChart.TaskSubject = newValues["Subject"];
            ganttChart.TaskRightLabel = newValues["RightLabel"];
        }

        /// <summary>
        /// Gantt Chart Delete Data.
        /// </summary>
        public class GanttChartDeleteData
        {
            /// <summary>
            /// True: if the Gantt chart is referenced somewhere when trying to delete.
            /// </summary>
            public bool Referenced
            {
                get;
                set;
            }
            
            /// <summary>
            /// Gantt Chart identifier.
            /// </summary>
            public string GanttChartName
            {
                get;
                set;
            }
        }

        /// <summary>
        /// Edit model returned by GetGanttChart: the chart, its expressions as text, and the
        /// TextData labels. The two format strings take a table ref, a relationship designer name,
        /// and "" or "0..". GetMilestoneOrTaskObjectList uses the same strings.
        /// </summary>
        public class GanttChartEditData
        {
            /// <summary>
            /// Example: ("Item#", "Parent", "0..") gives "Item# via Parent (0..N : 0..1)". The bold
            /// variant wraps the table ref in &lt;b&gt; tags.
            /// </summary>
            public static string RelationshipFormat = "{0} via {1} ({2}N : 0..1)";
            public static string RelationshipBoldFormat = "<b>{0}</b> via {1} ({2}N : 0..1)";

            public IList<string> ExpressionsTextMilestone
            {
                get;
                set;
            }

            public IList<string> ExpressionsTextTask
            {
                get;
                set;
            }


            /// <summary>
            /// Gantt chart data.
            /// </summary>
            public IGanttChartMetaData GanttChartData
            {
                get;
                set;
            }

            /// <summary>
            /// Text mapping.
            /// </summary>
            public IDictionary<string, string> TextData
            {
                get;
                set;
            }
        }

        /// <summary>
        /// Builds the four shared DetailsInfo descriptors used by GetObjects. Each reads the
        /// "Definition" column, parses it into the named metadata type and projects strings from
        /// it. Static field initializers run before this body, and each descriptor later caches its
        /// own compiled delegates.
        /// </summary>
        static AppDesignCtrl()
        {
            // Descriptor for business objects: DisplayName, Description, and "yes" or "" for the
            // System flag of each table definition.
            var bod = new DetailsInfo();
            bod.strDefinitionColName = "Definition";
            bod.typeMetaData = typeof(TableMetaData);
            bod.details = new List<Expression<Func<object, string>>>();
            bod.details.Add(r => ((TableMetaData)r).DisplayName);
            bod.details.Add(r => ((TableMetaData)r).Description);
            bod.details.Add(r => ((TableMetaData)r).System ? "yes" : "");
            BusinessObjects = bod;

            var ebod = new DetailsInfo();
            ebod.strDefinitionColName = "Definition";
            ebod.typeMetaData = typeof(TableMetaData);
            ebod.details = new List<Expression<Func<object, string>>>();
            ebod.details.Add(r => ((TableMetaData)r).DisplayName);
            ebod.details.Add(r => ((TableMetaData)r).Description);
            ebod.details.Add(r => ((TableMetaData)r).System ? "yes" : "");
            // The criteria keeps only tables with a non-empty TypeSelectorFieldRef. GetObjects
            // drops rows whose definition cannot be parsed.
            ebod.detailsCriteria = r => !String.IsNullOrEmpty(((TableMetaData)r).TypeSelectorFieldRef);
            ExtensibleBusinessObjects = ebod;

            var vl = new DetailsInfo();
            vl.strDefinitionColName = "Definition";
            vl.typeMetaData = typeof(ValidationListDefinition);
            vl.details = new List<Expression<Func<object, string>>>();
            vl.details.Add(r => ((ValidationListDefinition)r).DisplayName);
            ValidationLists = vl;

            var om = new DetailsInfo();
            om.strDefinitionColName = "Definition";
            om.typeMetaData = typeof(HEAT.ObjectMatching.Models.ObjectMatching);
            om.details = new List<Expression<Func<object, string>>>();
            // These flags are shown as "Yes"/"No", unlike the business-object System column, which
            // uses "yes" or an empty string.
            om.details.Add(r => ((HEAT.ObjectMatching.Models.ObjectMatching)r).IsKB?"Yes":"No");
            om.details.Add(r => ((HEAT.ObjectMatching.Models.ObjectMatching)r).IsUniversalSearch ? "Yes" : "No");
            ObjectMatchings = om;
        }

        /// <summary>
        /// Edit model for calendars: CalendarData, its expressions printed as text, and the
        /// anonymous fields/tree object built by GetFieldsTreeDataForObject or GetCalendar.
        /// </summary>
        public class CalendarEditData
        {
            public object FieldsTreeData
            {
                get;
                set;
            }

            public List<string> ExpressionsText
            {
                get;
                set;
            }

            /// <summary>
            /// Calendar data.
            /// </summary>
            public ICalendarMetaData CalendarData
            {
                get;
                set;
            }
        }

        /// <summary>
        /// Result of DeleteCalendar: whether any role workspace references the calendar, and the
        /// IDs of those roles.
        /// </summary>
        public class CalenderDeleteData
        {
            /// <summary>
            /// True: if calendar is referenced in app roles.
            /// </summary>
            public bool Referenced
            {
                get;
                set;
            }

            /// <summary>
            /// Calendar is referenced in
            /// </summary>
            public string[] Roles
            {
                get;
                set;
            }

            /// <summary>
            /// Calendar name.
            /// </summary>
            public string CalenderName
            {
                get;
                set;
            }
        }

        #region Non-Visible Fields
        /// <summary>
        /// Details of definition columns.
        /// </summary>
        static readonly DetailsInfo BusinessObjects;
        /// <summary>
        /// Same columns as BusinessObjects, restricted by a criteria to tables that have a type
        /// selector field.
        /// </summary>
        static readonly DetailsInfo ExtensibleBusinessObjects;
        /// <summary>
        /// Descriptor adding a validation list's DisplayName as a detail column.
        /// </summary>
        static readonly DetailsInfo ValidationLists;
        /// <summary>
        /// Descriptor adding the object-matching IsKB and IsUniversalSearch flags as detail
        /// columns.
        /// </summary>
        static readonly DetailsInfo ObjectMatchings;
        /// <summary>
        /// Matches text of the form "word#optionalword.word" over the whole string; the group
        /// captures the part before the final dot.
        /// </summary>
        static Regex reRelationship = new Regex(@"^(\w+#\w*)\.\w*$");
        public static string colorColumn = "Bradalin_ColorCode";
        #endregion

        /// <summary>
        /// Calendar briefs for every calendar.
        /// </summary>
        public static IEnumerable<ICalendarMetaDataBrief> GetAllCalendars(ISessionContext sessionContext)
        {
            return Meta.Readonly.GetAllBrief<ICalendarMetaData>(sessionContext);
        }
        
        /// <summary>
        /// Builds field-picker data for a table. Each searchable field becomes [FieldName,
        /// DisplayName or FieldName, search type, length], sorted by display text, alongside the
        /// designer's field tree; joins and currency are sent as null. Currency component fields
        /// and fields without a search type are skipped. An unknown table yields an empty field
        /// list, but the tree is still requested.
        /// </summary>
        private static object GetFieldsTreeDataForObject(
            string tableRef, 
            ISessionContext sessionContext)
        {
            var currentContext =
                ContextConverter.Convert(HttpContext.Current);
            var table = Meta.Readonly.Get<ITableMetaData>(tableRef, sessionContext);
            var fieldListData = new List<System.Array>();
            if (table != null)
            {
                foreach (var pkvField in table.Fields)
                {
                    var field = pkvField.Value;

                    //Adds hack to do not process Currency DB field
                    if (CurrencyController.IsCurrencyComponentField(field))
                    {
                        continue;
                    }

                    var fieldType = SearchController.GetSearchFieldType(field, table, currentContext.Request);
                    if (!String.IsNullOrEmpty(fieldType))
                    {
                        fieldListData.Add(
                            new string[]
                            {
                                field.FieldName,
                                field.DisplayName ?? field.FieldName,
                                fieldType,
                                field.Length.ToString()
                            });
                    }
                }
            }
            fieldListData.Sort(
                (x, y) =>
                {
                    // Culture-sensitive comparison on the display-text column at index 1.
                    return (x.GetValue(1) as string).CompareTo(y.GetValue(1) as string);
                });
            var treeData = DesignerController.GetFieldsTreeData(
                    tableRef, string.Empty, sessionContext);
            return new {
                fields = fieldListData,
                tree = treeData,
                joins = (object) null,
                currency = (object) null
            };
        }

        /// <summary>
        /// Wraps the field data for tableRef in a CalendarEditData with only FieldsTreeData set.
        /// </summary>
        public static CalendarEditData GetFieldsTreeData(string tableRef, ISessionContext sessionContext)
        {
            return new CalendarEditData
            {
                FieldsTreeData = GetFieldsTreeDataForObject(
                    tableRef, sessionContext)
            };
        }

        /// <summary>
        /// Loads a calendar for editing. A blank name returns a new CalendarMetaData with
        /// ExpressionsText and FieldsTreeData null. Otherwise the expressions are printed to text,
        /// and the field data is built for the calendar's table as in GetFieldsTreeDataForObject.
        /// </summary>
        public static CalendarEditData GetCalendar(string calendarName, ISessionContext sessionContext)
        {
            var currentContext =
                ContextConverter.Convert(HttpContext.Current);
            var result = new CalendarEditData();
            if (string.IsNullOrWhiteSpace(calendarName))
            {
                result.CalendarData = new CalendarMetaData();
            }
            else
            {
                result.CalendarData = Meta.Readonly.Get<ICalendarMetaData>(calendarName, sessionContext);

                result.ExpressionsText = new List<string>();
                foreach (var e in result.CalendarData.Expressions)
                {
                    string expressionText = ExpressionPrinter.ExpressionToString(
                                    e,
                                    sessionContext,
                                    null,
                                    80,
                                    ExpressionHelper.GetPrettyPrintStatus(sessionContext, result.CalendarData.TableRef));
                    result.ExpressionsText.Add(expressionText);
                }


                var table = Meta.Readonly.Get<ITableMetaData>(result.CalendarData.TableRef, sessionContext);
                var fieldListData = new List<System.Array>();
                if (table != null)
                {
                    foreach (var pkvField in table.Fields)
                    {
                        var field = pkvField.Value;

                        //Adds hack to do not process Currency DB field
                        if (CurrencyController.IsCurrencyComponentField(field))
                        {
                            continue;
                        }

                        var fieldType = SearchController.GetSearchFieldType(field, table, currentContext.Request);
                        if (!String.IsNullOrEmpty(fieldType))
                        {
                            fieldListData.Add(
                                new string[]
                                {
                                    field.FieldName,
                                    field.DisplayName ?? field.FieldName,
                                    fieldType,
                                    field.Length.ToString()
                                });
                        }
                    }
                }
                fieldListData.Sort(
                    (x, y) =>
                    {
                        return (x.GetValue(1) as string).CompareTo(y.GetValue(1) as string);
                    });
                var treeData = DesignerController.GetFieldsTreeData(
                        result.CalendarData.TableRef, string.Empty, sessionContext);
                result.FieldsTreeData = new
                {
                    fields = fieldListData,
                    tree = treeData,
                    joins = (object)null,
                    currency = (object)null
                };
            }

            return result;
        }

        /// <summary>
        /// Creates or overwrites a calendar in the same way as SaveGanttChart: name uniqueness for
        /// new calendars, ownership-flag defaults, field copy, expressions cleared and rebuilt by
        /// ValidateCalendarExpressions, transaction id, then insert or update.
        /// </summary>
        public static void SaveCalendar(ICalendarMetaData newCalendarData, bool isNew, ISessionContextEx sessionContext)
        {
            CalendarMetaData ca;
            if (isNew)
            {
                // A new calendar whose name already exists is refused before any metadata object
                // is built.
                if (Meta.Readonly.Get<ICalendarMetaData>(newCalendarData.CalendarName, sessionContext) != null)
                {
                    throw new UserInterfaceException(S._E("Calendar with name {0} is already exists", newCalendarData.CalendarName));
                }
                ca = new CalendarMetaData();
                ca.IsInChangeControl = false;
                ca.IsBradalinOwned = true;
                ca.CalendarName = newCalendarData.CalendarName;
            }
            else
            {
                ca = Meta.Writable.Get<CalendarMetaData>(newCalendarData.CalendarName, sessionContext);
            }
            ca.TableRef = newCalendarData.TableRef;
            ca.DisplayName = newCalendarData.DisplayName;
            ca.Description = newCalendarData.Description;

            ca.TitleText = newCalendarData.TitleText;
            ca.MainFieldRef = newCalendarData.MainFieldRef;
            ca.StartDateFieldRef = newCalendarData.StartDateFieldRef;
            ca.EndDateFieldRef = newCalendarData.EndDateFieldRef;
            ca.Body = newCalendarData.Body;
            ca.HeaderText = newCalendarData.HeaderText;
            ca.Expressions.Clear();

            ValidateCalendarExpressions(ca, sessionContext);

            ChangeLogger.SetTxIdInSessionContext(sessionContext);
            if (isNew)
            {
                Meta.Writable.Insert(
                    ca, sessionContext);
            }
            else
            {
                Meta.Writable.Update(
                    ca, sessionContext);
            }
        }

        /// <summary>
        /// Passes Body, HeaderText and TitleText through ParseExpressions against the calendar's
        /// table and stores the results back with string casts, so each parsed value must be a
        /// string or null.
        /// </summary>
        private static void ValidateCalendarExpressions(CalendarMetaData calendar, ISessionContext sessionContext)
        {
            var values = new Dictionary<string, object>()
                            {
                                { "Body", calendar.Body },
                                { "HeaderText", calendar.HeaderText },
                                { "TitleText", calendar.TitleText }
                            };

            var newValues = QuickActionsHelper.ParseExpressions(
                                    calendar.TableRef,
                                    null,
                                    values,
                                    calendar.Expressions,
                                    sessionContext);

            calendar.Body = (string) newValues["Body"];
            calendar.HeaderText = (string) newValues["HeaderText"];
            calendar.TitleText = (string) newValues["TitleText"];
        }

        /// <summary>
        /// Deletes the calendar only when no role workspace refers to it. Either way it returns the
        /// scan result, whose Roles lists the blocking roles for the caller to show.
        /// </summary>
        public static CalenderDeleteData DeleteCalendar(string calendarName, ISessionContextEx sessionContext)
        {
            var deleteData = ValidateCalendarDeletion(calendarName, sessionContext);

            if (deleteData.Referenced == false)
            {
                ChangeLogger.SetTxIdInSessionContext(sessionContext);
                Meta.Writable.Delete<CalendarMetaData>(calendarName, sessionContext);

                return deleteData;
            }

            return deleteData;
        }

        /// <summary>
        /// Scans every role's workspaces for a CalendarWorkspace whose JSON config has a
        /// calendarName equal (ordinal, case-sensitive) to the given name. Each matching RoleID is
        /// collected once.
        /// </summary>
        private static CalenderDeleteData ValidateCalendarDeletion(
            string calendarName, ISessionContext session)
        {
            var response = new CalenderDeleteData();
            var foundAppRolesList = new ArrayList();

            string[] roleIDs = new AppDesignRoleController().GetAllRolesIDs(session).ToArray();

            foreach (string roleID in roleIDs)
            {
                IRoleWindowOptions roleRecordFromDB = Meta.Readonly.Get<IRoleWindowOptions>(roleID, session);

                foreach (IWorkspaceConfig config in roleRecordFromDB.Workspaces)
                {
                    if (config.workspaceType.Equals("CalendarWorkspace"))
                    {
                        var dictionary = JsonReadWrite.JsonObject.JsonToDictionary(config.jsonConfig);
                        // Workspace configs without a calendarName key are ignored.
                        if (dictionary.ContainsKey("calendarName") && calendarName == dictionary["calendarName"].ToString())
                        {
                            if (!foundAppRolesList.Contains(roleRecordFromDB.RoleID))
                            {
                                foundAppRolesList.Add(roleRecordFromDB.RoleID);
                            }
                            response.Referenced = true;
                        }
                    }
                }
            }

            response.CalenderName = calendarName;
            response.Roles = (string[])foundAppRolesList.ToArray(typeof(string));
            return response;
        }

        /// <summary>
        /// Group label for the filter list. Commonly used objects take precedence over derived
        /// ones, and an unknown table falls into "Everything Else".
        /// </summary>
        private static string GetFilterBusinessObjectType(ISessionContext sessionContext, string tableRef)
        {
            var table = Meta.Readonly.Get<ITableMetaData>(tableRef, sessionContext);

            if (table != null)
            {
                if (table.CommonlyUsed)
                {
                    return "Common Objects";
                }

                if (table.IsDerivedType())
                {
                    return "Custom Objects";
                }
            }

            return "Everything Else";
        }

        /// <summary>
        /// Summary text built from element names, such as "Filter by A, B". It is "No filters" when
        /// the joined names are blank, including when there are no elements.
        /// </summary>
        private static string CompouseFilterDescription(IBusinessObjectFilterMetaData data)
        {
            var filterNames = String.Join(", ", data.FilterElements.Select(item => item.Name));
            if (String.IsNullOrWhiteSpace(filterNames))
            {
                return "No filters";
            }

            return "Filter by " + filterNames;
        }

        public static IEnumerable<string> GetAllBusinessObjectFiltersTableRef(ISessionContext sessionContext)
        {
            return Meta.Readonly.GetAllBrief<IBusinessObjectFilterMetaDataBrief>(sessionContext).Select(
                        filter => filter.TableRef);
        }

        /// <summary>
        /// Each filter definition with its group label and summary text.
        /// </summary>
        public static IEnumerable<BusinessObjectFilterData> GetAllBusinessObjectFilters(ISessionContext sessionContext)
        {
            var data = Meta.Readonly.GetAll<IBusinessObjectFilterMetaData>(sessionContext);
            var result = new List<BusinessObjectFilterData>();
            foreach (var item in data)
            {
                var boData = new BusinessObjectFilterData();
                boData.BusinessObjectFilter = item;
                boData.FilterType = GetFilterBusinessObjectType(sessionContext, item.TableRef);
                boData.Description = CompouseFilterDescription(item);
                result.Add(boData);
            }

            return result;
        }

        /// <summary>
        /// A blank tableRef returns a new empty filter for the create screen. A non-blank ref
        /// without a stored filter raises a UserInterfaceException.
        /// </summary>
        public static IBusinessObjectFilterMetaData GetBusinessObjectFilter(string tableRef, ISessionContext sessionContext)
        {
            if (String.IsNullOrWhiteSpace(tableRef))
            {
                return new BusinessObjectFilterMetaData();
            }
            var filter = Meta.Readonly.Get<IBusinessObjectFilterMetaData>(tableRef, sessionContext);
            if (filter == null)
            {
                throw new UserInterfaceException(S._E("No business object filter found for object '{0}'", tableRef));
            }

            return filter;
        }

        /// <summary>
        /// True when the object's filter definition has an enabled element with at least one usable
        /// rule. A rule is usable when its FieldRef is null or a field of the table, and every
        /// search condition passes. GetFilters applies the same rule test, so the two must change
        /// together.
        /// </summary>
        public static bool CheckBusinessObjectFilterExists(string tableRef, 
            ISessionContext sessionContext)
        {
            var table =
                Meta.Readonly.Get<ITableMetaData>(tableRef, sessionContext);

            var data = 
                Meta.Readonly.Get<IBusinessObjectFilterMetaData>(tableRef, sessionContext);

            if (data == null)
            {
                return false;
            }

            // && binds tighter than || in the condition test. A condition passes by naming an
            // existing field, by having ObjectId "RelatedObjectQuery", or by being a closing
            // bracket.
            return
                data.FilterElements.Any(
                    filter => filter.IsEnabled && filter.FilterRules.Any(
                        rule => (rule.FieldRef == null || table.Fields.ContainsKey(rule.FieldRef)) && 
                                    (rule.SearchConditions == null || rule.SearchConditions.All(
                                        condition => !string.IsNullOrEmpty(condition.FieldName) && table.Fields.ContainsKey(condition.FieldName)
                                        || condition.ObjectId == "RelatedObjectQuery"
                                        || condition.IsClosingBracket))));
        }

        /// <summary>
        /// Returns enabled filter elements as anonymous objects carrying description, name and
        /// usable rules. Rules are filtered with the same test as CheckBusinessObjectFilterExists,
        /// and elements left without rules are dropped. An object with no filter definition yields
        /// an empty list.
        /// </summary>
        public static IEnumerable<object> GetFilters(string tableRef, ISessionContext sessionContext)
        {
            var table = Meta.Readonly.Get<ITableMetaData>(tableRef, sessionContext);
            var data = Meta.Readonly.Get<IBusinessObjectFilterMetaData>(tableRef, sessionContext);
            if (data == null)
            {
                return new List<IFilterElement>();
            }

            // For a non-default language pack, each rule's search conditions are replaced by
            // translated ones on the loaded filter object, before the projection below.
            if (!sessionContext.IsDefaultLanguagePack())
            {
                using (var connection = new Connection(sessionContext))
                {
                    foreach (var filterElement in data.FilterElements)
                    {
                        foreach (var filterRule in filterElement.FilterRules)
                        {
                            if (filterRule.SearchConditions == null)
                            {
                                continue;
                            }
                            // A list built from the conditions is handed to the translator, and
                            // the translated result is assigned back to the rule.
                            var conditions = filterRule.SearchConditions.Select(x => x).ToList();
                            filterRule.SearchConditions = conditions.GetTranslatedQueryDefinitionV2(
                                sessionContext, connection);
                        }
                    }
                }
            }

            return data.FilterElements.Where(filter => filter.IsEnabled).Select(
                        filter => new
                                    {
                                        FilterName = filter.Description,
                                        FilterElementId = filter.Name,
                                        FilterRules = filter.FilterRules.Where(rule => (rule.FieldRef == null || table.Fields.ContainsKey(rule.FieldRef)) &&
                                                                                        (rule.SearchConditions == null || rule.SearchConditions.All(
                                                                                            condition => !string.IsNullOrEmpty(condition.FieldName) && table.Fields.ContainsKey(condition.FieldName)
                                                                                            || condition.ObjectId == "RelatedObjectQuery"
                                                                                            || condition.IsClosingBracket)))
                                    }).Where(filter => filter.FilterRules.Any()).ToList();
        }

        /// <summary>
        /// Saves a filter definition. A new filter starts empty, with Name equal to TableRef and
        /// both ownership flags false. An existing filter is loaded through Meta.Writable and has
        /// its elements cleared. The incoming elements are then appended, and change logging
        /// follows the SaveMyShelfObject pattern on one connection.
        /// </summary>
        public static void SaveBusinessObjectFilter(BusinessObjectFilterMetaData data, bool isNew, 
            ISessionContext sessionContext)
        {
            var businessObjectFilter = isNew ? new BusinessObjectFilterMetaData() : 
                Meta.Writable.Get<BusinessObjectFilterMetaData>(data.TableRef, sessionContext);

            // Only the update path can reach this, when no stored filter exists for data.TableRef.
            if (businessObjectFilter == null) 
            {
                throw new UserInterfaceException(S._E("No business object filter found for object '{0}'", data.TableRef));
            }

            if (isNew)
            {
                businessObjectFilter.TableRef = data.TableRef;
                businessObjectFilter.Name = data.TableRef;
                businessObjectFilter.IsBradalinOwned = false;
                businessObjectFilter.IsInChangeControl = false;                
            }
            else
            {
                // Elements are cleared instead of replacing the object, so the loaded record's
                // other properties keep their stored values.
                businessObjectFilter.FilterElements.Clear();
            }
            foreach (var element in data.FilterElements)
            {
                businessObjectFilter.FilterElements.Add(element);
            }

            Dictionary<String, ChangeLogState> changes = new Dictionary<string, ChangeLogState>();
            DataAccess da = new DataAccess();

            using (Connection connection = new Connection(sessionContext))
            {
                if (isNew)
                {
                    Meta.Writable.Insert(businessObjectFilter, sessionContext, connection);
                    // On insert, logging is checked after the write, only the new XML is read, and
                    // the state is added to changes regardless of ToLog.
                    ChangeLogState clState = ChangeLogHelper.IsChangeLogRequired(sessionContext, "insert", businessObjectFilter.TableRef, "Bradalin_def_businessobjectfilters#", false);
                    if (clState.ToLog)
                    {
                        clState.NewXml = da.Get(connection, clState.Bo, clState.ObjectId);
                    }
                    changes.Add(businessObjectFilter.TableRef, clState);
                }
                else
                {
                    // On update, the old XML is read before Meta.Writable.Update and the new XML
                    // after it. The state is added only when logging is required.
                    ChangeLogState clState = ChangeLogHelper.IsChangeLogRequired(sessionContext, "update", businessObjectFilter.TableRef, "Bradalin_def_businessobjectfilters#", false);
                    if (clState.ToLog)
                    {
                        clState.OldXml = da.Get(connection, clState.Bo, clState.ObjectId);
                        changes.Add(businessObjectFilter.TableRef, clState);
                    }
                    Meta.Writable.Update(businessObjectFilter, sessionContext, connection);
                    if (clState.ToLog)
                    {
                        clState.NewXml = da.Get(connection, clState.Bo, clState.ObjectId);
                    }
                }
                ChangeLogger.LogChangeLog(sessionContext, connection, changes);
            }
        }
    }
}
