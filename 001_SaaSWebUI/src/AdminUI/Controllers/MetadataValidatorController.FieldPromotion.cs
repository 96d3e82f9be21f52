/*
 * Reconciles field definitions between a group base table and a member table. It also changes the
 * type of a validation list's store field to match the field that uses it.
 * PromoteGroupFieldProperties runs the text, number, date-time, currency, format and flag passes
 * in that order, mostly changing the base field from the member. MatchGroupFieldProperties then
 * copies set flags and a date-time format from the base back to the member.
 * PromoteValidatedFieldType loads writable table metadata once per ref into a shared dictionary,
 * changes store field types in place, and saves each changed table, collecting failed saves as
 * ErrorElements.
 */
using System;
using System.Web.Mvc;
using AppServer.Metadata;
using AppServer.SiteHandling;
using DataLayer;
using ImportExport;
using Newtonsoft.Json;
using ServiceHelpers;
using ServiceManager.AppServer.Contract;
using MetaDataDefinition;
using MetaDataDefinition.Revisions.R1;
using ServiceManager.DataLayer;
using ServiceManager.Logging;
using HEAT.Services.AppServerCommunicationManager;
using WebUI.Code.Authentication;
using ServiceManager.Authentication.Sso;
using static DataLayer.Meta;
using System.Collections.Generic;
using System.Linq;
using WebUI.Code;
using ServiceManager.Shared.EntityConnection;

namespace SaaS.WebUI.AdminUI.Controllers
{
    public partial class MetadataValidatorController
    {
        /// <summary>
        /// Number types rank Decimal, Money, Number, Percentage, Integer. When the member's type
        /// ranks at or above the base's, the base takes the member's type. For example, a
        /// Percentage member over a Money base makes the base Percentage, while a Money member over
        /// an Integer base changes nothing. A base of any other type is left alone.
        /// </summary>
        private static void PromoteNumberGroupFieldProperties(FieldMetaData memberField,
            FieldMetaData baseField, string tableRefKey, string fieldRefKey)
        {
            if (memberField.DataType == DBDataType.Integer)
            {
                if (baseField.DataType == DBDataType.Decimal ||
                    baseField.DataType == DBDataType.Money ||
                    baseField.DataType == DBDataType.Number ||
                    baseField.DataType == DBDataType.Percentage ||
                    baseField.DataType == DBDataType.Integer)
                {
                    // The type is set before IncreaseNumberLengthAndScale runs, so that call
                    // already sees the base's new type.
                    baseField.DataType = DBDataType.Integer;
                    IncreaseNumberLengthAndScale(memberField, baseField, tableRefKey, fieldRefKey);
                }
            }
            else if (memberField.DataType == DBDataType.Percentage)
            {
                if (baseField.DataType == DBDataType.Decimal ||
                    baseField.DataType == DBDataType.Money ||
                    baseField.DataType == DBDataType.Number ||
                    baseField.DataType == DBDataType.Percentage)
                {
                    baseField.DataType = DBDataType.Percentage;
                    IncreaseNumberLengthAndScale(memberField, baseField, tableRefKey, fieldRefKey);
                }
            }
            else if (memberField.DataType == DBDataType.Number)
            {
                if (baseField.DataType == DBDataType.Decimal ||
                    baseField.DataType == DBDataType.Money ||
                    baseField.DataType == DBDataType.Number)
                {
                    baseField.DataType = DBDataType.Number;
                    IncreaseNumberLengthAndScale(memberField, baseField, tableRefKey, fieldRefKey);
                }
            }
            else if (memberField.DataType == DBDataType.Money)
            {
                if (baseField.DataType == DBDataType.Decimal ||
                    baseField.DataType == DBDataType.Money)
                {
                    baseField.DataType = DBDataType.Money;
                    IncreaseNumberLengthAndScale(memberField, baseField, tableRefKey, fieldRefKey);
                }
            }
            else if (memberField.DataType == DBDataType.Decimal &&
                     baseField.DataType == DBDataType.Decimal)
            {
                // A Decimal member adjusts only a Decimal base, since Decimal ranks lowest.
                IncreaseNumberLengthAndScale(memberField, baseField, tableRefKey, fieldRefKey);
            }
        }

        /// <summary>
        /// Text types rank Url, HtmlText, Text, LongText, Email, TextArea. A member type ranked
        /// above the base's replaces the base type; for example, an Email member over a Url base
        /// makes the base Email. Each matching block returns, and a pair that no block matches
        /// falls through to the else chain at the end.
        /// </summary>
        private static void PromoteTextGroupFieldProperties(FieldMetaData memberField,
            FieldMetaData baseField, string tableRefKey, string fieldRefKey)
        {
            if (memberField.DataType == DBDataType.TextArea)
            {
                if (baseField.DataType == DBDataType.Text ||
                    baseField.DataType == DBDataType.Url ||
                    baseField.DataType == DBDataType.Email ||
                    baseField.DataType == DBDataType.LongText ||
                    baseField.DataType == DBDataType.HtmlText)
                {
                    baseField.DataType = DBDataType.TextArea;
                    // Returning here skips every length check, so a change to TextArea or Email
                    // carries no length from the member.
                    return;
                }
            }

            if (memberField.DataType == DBDataType.Email)
            {
                if (baseField.DataType == DBDataType.Text ||
                    baseField.DataType == DBDataType.Url ||
                    baseField.DataType == DBDataType.LongText ||
                    baseField.DataType == DBDataType.HtmlText)
                {
                    baseField.DataType = DBDataType.Email;
                    return;
                }
            }

            if (memberField.DataType == DBDataType.LongText)
            {
                if (baseField.DataType == DBDataType.Text ||
                    baseField.DataType == DBDataType.Url ||
                    baseField.DataType == DBDataType.HtmlText)
                {
                    baseField.DataType = DBDataType.LongText;

                    // Length is only ever raised: a member length of 500 over a base of 255 gives
                    // the base 500, while a member of 100 leaves it at 255.
                    if (memberField.Length > baseField.Length)
                    {
                        baseField.Length = memberField.Length;
                    }
                    return;
                }
            }

            if (memberField.DataType == DBDataType.Text)
            {
                if (baseField.DataType == DBDataType.Url ||
                    baseField.DataType == DBDataType.HtmlText)
                {
                    baseField.DataType = DBDataType.Text;

                    if (memberField.Length > baseField.Length)
                    {
                        baseField.Length = memberField.Length;
                    }
                    return;
                }
            }

            // This is reached only when none of the blocks above returned.
            if (memberField.DataType == DBDataType.HtmlText &&
                     baseField.DataType == DBDataType.Url)
            {
                baseField.DataType = DBDataType.HtmlText;

                if (memberField.Length > baseField.Length)
                {
                    baseField.Length = memberField.Length;
                }
            }
            else if (memberField.DataType == DBDataType.Url &&
                     baseField.DataType == DBDataType.Url)
            {
                if (memberField.Length > baseField.Length)
                {
                    baseField.Length = memberField.Length;
                }
            }
            else if (memberField.DataType == DBDataType.Text &&
                     baseField.DataType == DBDataType.LongText)
            {
                memberField.DataType = DBDataType.LongText;
            }
            else if (memberField.DataType == baseField.DataType)
            {
                if (memberField.Length > baseField.Length)
                {
                    baseField.Length = memberField.Length;
                }
                else if (memberField.Length < baseField.Length)
                {
                    memberField.Length = baseField.Length;
                }
            }
        }

        /// <summary>
        /// A Date member turns any other date-time base into Date. A Timestamp member replaces only
        /// a DateTime base, and a SmallDateTime member replaces a Time or DateTime base. Every
        /// other pair, including a Time member, leaves the base as it is, and no length is touched.
        /// </summary>
        private static void PromoteDateTimeGroupFieldProperties(FieldMetaData memberField,
            FieldMetaData baseField, string tableRefKey, string fieldRefKey)
        {
            if (memberField.DataType == DBDataType.Date)
            {
                if (baseField.DataType == DBDataType.Time ||
                    baseField.DataType == DBDataType.DateTime ||
                    baseField.DataType == DBDataType.SmallDateTime ||
                    baseField.DataType == DBDataType.Timestamp)
                {
                    baseField.DataType = DBDataType.Date;
                }
            }
            else if (memberField.DataType == DBDataType.Timestamp &&
                     baseField.DataType == DBDataType.DateTime)
            {
                baseField.DataType = DBDataType.Timestamp;
            }
            else if (memberField.DataType == DBDataType.SmallDateTime)
            {
                if (baseField.DataType == DBDataType.Time ||
                    baseField.DataType == DBDataType.DateTime)
                {
                    baseField.DataType = DBDataType.SmallDateTime;
                }
            }
        }

        /// <summary>
        /// Only a Currency member over a Currency base is adjusted, and only through
        /// IncreaseNumberLengthAndScale; the type never changes here.
        /// </summary>
        private static void PromoteCurrencyGroupFieldProperties(FieldMetaData memberField,
            FieldMetaData baseField, string tableRefKey, string fieldRefKey)
        {
            if (memberField.DataType == DBDataType.Currency &&
                baseField.DataType == DBDataType.Currency)
            {
                IncreaseNumberLengthAndScale(memberField, baseField, tableRefKey, fieldRefKey);
            }
        }

        /// <summary>
        /// Each boolean flag is only ever set on the base, never cleared here, so a flag true on
        /// the member turns it on for the base.
        /// </summary>
        private static void PromoteFlagGroupFieldProperties(FieldMetaData memberField,
            FieldMetaData baseField, string tableRefKey, string fieldRefKey)
        {
            if (memberField.IsFrsOwned &&
                !baseField.IsFrsOwned)
            {
                baseField.IsFrsOwned = true;
            }

            if (memberField.IsInternal &&
                !baseField.IsInternal)
            {
                baseField.IsInternal = true;
            }


            if (memberField.IsLocalizable &&
                !baseField.IsLocalizable)
            {
                baseField.IsLocalizable = true;
            }

            if (memberField.CommonlySearched &&
                !baseField.CommonlySearched)
            {
                baseField.CommonlySearched = true;
            }

            if (memberField.Nullable &&
                !baseField.Nullable)
            {
                baseField.Nullable = true;
            }

            if (memberField.Stored &&
                !baseField.Stored)
            {
                baseField.Stored = true;
            }

            if (memberField.System &&
                !baseField.System)
            {
                baseField.System = true;
            }

            if (memberField.Unique &&
                !baseField.Unique)
            {
                baseField.Unique = true;
            }

            // HideFromUI is the exception: it follows the member in both directions, so a member
            // shown in the UI clears the base's hidden setting.
            if (memberField.HideFromUI != baseField.HideFromUI)
            {
                baseField.HideFromUI = memberField.HideFromUI;
            }

            // An empty designer name on the base becomes null when the member has none.
            if (memberField.DesignerName == null && baseField.DesignerName == "")
            {
                baseField.DesignerName = null;
            }
        }

        /// <summary>
        /// Works in the reverse direction: flags true on the base are set on the member. Run after
        /// the flag pass, this leaves both fields with the same value for each of these flags,
        /// namely true if either had it.
        /// </summary>
        private static void MatchGroupFieldProperties(FieldMetaData memberField,
            FieldMetaData baseField, string tableRefKey, string fieldRefKey)
        {
            if (memberField.IsFrsOwned == false &&
                baseField.IsFrsOwned == true)
            {
                memberField.IsFrsOwned = true;
            }

            if (memberField.IsInternal == false &&
                baseField.IsInternal == true)
            {
                memberField.IsInternal = true;
            }

            if (memberField.IsLocalizable == false &&
                baseField.IsLocalizable == true)
            {
                memberField.IsLocalizable = true;
            }

            if (memberField.CommonlySearched == false &&
                baseField.CommonlySearched == true)
            {
                memberField.CommonlySearched = true;
            }

            if (memberField.Nullable == false &&
                baseField.Nullable == true)
            {
                memberField.Nullable = true;
            }

            if (memberField.Stored == false &&
                baseField.Stored == true)
            {
                memberField.Stored = true;
            }

            if (memberField.System == false &&
                baseField.System == true)
            {
                memberField.System = true;
            }

            if (memberField.Unique == false &&
                baseField.Unique == true)
            {
                memberField.Unique = true;
            }

            // This mirrors the designer-name rule in the flag pass, turning an empty name into
            // null when the other side has none.
            if (memberField.DesignerName == "" &&
                baseField.DesignerName == null)
            {
                memberField.DesignerName = null;
            }

            if (memberField.Format == null &&
                baseField.Format != null &&
                baseField.Format is DateTimeFieldFormat)
            {
                // A new format object is built rather than sharing the base's instance, so a later
                // change to one field's format does not reach the other.
                var memberFormat = new DateTimeFieldFormat();
                var baseFormat = baseField.Format as DateTimeFieldFormat;

                memberFormat.DateFormat = baseFormat.DateFormat;
                memberFormat.TimeFormat = baseFormat.TimeFormat;

                memberField.Format = memberFormat;
            }
        }

        /// <summary>
        /// Copies the member's date-time format into a base that has none, as a new object. A base
        /// that already has a format keeps it, and formats of other kinds are not copied.
        /// </summary>
        private static void PromoteFormatGroupFieldProperties(FieldMetaData memberField,
            FieldMetaData baseField, string tableRefKey, string fieldRefKey)
        {
            if (memberField.Format != null &&
                baseField.Format == null &&
                memberField.Format is DateTimeFieldFormat)
            {
                var memberFormat = memberField.Format as DateTimeFieldFormat;
                baseField.Format = new DateTimeFieldFormat()
                {
                    DateFormat = memberFormat.DateFormat,
                    TimeFormat = memberFormat.TimeFormat
                };
            }
        }

        /// <summary>
        /// The type passes run before the flag and match passes. Each type pass reads and writes
        /// only its own family of types, so at most one of them changes a type for any given pair.
        /// The flag pass must run before MatchGroupFieldProperties so the member copies back the
        /// flags the base has just gained.
        /// </summary>
        private static void PromoteGroupFieldProperties(FieldMetaData memberField,
            FieldMetaData baseField, string tableRefKey, string fieldRefKey)
        {
            PromoteTextGroupFieldProperties(memberField, baseField, tableRefKey, fieldRefKey);
            PromoteNumberGroupFieldProperties(memberField, baseField, tableRefKey, fieldRefKey);
            PromoteDateTimeGroupFieldProperties(memberField, baseField, tableRefKey, fieldRefKey);
            PromoteCurrencyGroupFieldProperties(memberField, baseField, tableRefKey, fieldRefKey);
            PromoteFormatGroupFieldProperties(memberField, baseField, tableRefKey, fieldRefKey);
            PromoteFlagGroupFieldProperties(memberField, baseField, tableRefKey, fieldRefKey);
            MatchGroupFieldProperties(memberField, baseField, tableRefKey, fieldRefKey);
        }

        /// <summary>
        /// For each validator entry, loads the base table and the validation list's store table,
        /// then changes the store field's type toward the base field's type. After every entry is
        /// processed, it saves each store table that changed. It returns one error element per
        /// failed save.
        /// </summary>
        private ErrorElement[] PromoteValidatedFieldType(ValidatorData[] validatorDatas, ISessionContext sessionContext)
        {
            List<ErrorElement> errorElements = new List<ErrorElement>();
            string tableRef, jsonIdValue;
            // Tables are cached by ref, so a table reached from several entries is loaded once.
            // Every change then lands on the same instance that is later saved.
            Dictionary<string, TableMetaData> tables = new Dictionary<string, TableMetaData>();
            // Refs of store tables whose field types changed; only these tables are saved.
            HashSet<string> changedTableRefs = new HashSet<string>();
            bool isFieldDataTypeModified;
            foreach (var validatorData in validatorDatas)
            {
                isFieldDataTypeModified = false;
                tableRef = validatorData.TableRef;
                jsonIdValue = validatorData.JsonIdValue;
                TableMetaData baseTableMetaData;
                if (!tables.ContainsKey(tableRef))
                {
                    // Writable metadata is fetched because store fields are changed in place and
                    // then saved.
                    baseTableMetaData = Meta.Writable.Get<TableMetaData>(tableRef, sessionContext);
                    tables[tableRef] = baseTableMetaData;
                }
                else
                {
                    baseTableMetaData = tables[tableRef];
                }
                FieldMetaData baseField = baseTableMetaData.Fields[jsonIdValue];

                // Fields without a validator entry are skipped.
                if (baseTableMetaData.ValidatedFields.ContainsKey(jsonIdValue))
                {
                    string validatorRef = baseTableMetaData.ValidatedFields[jsonIdValue].ValidatorRef;
                    ValidationListDefinition validationListDefinition =
                        Meta.Readonly.Get<ValidationListDefinition>(validatorRef, sessionContext);
                    TableMetaData storeTableMetaData;
                    if (!tables.ContainsKey(validationListDefinition.TableRef))
                    {
                        storeTableMetaData = Meta.Writable.Get<TableMetaData>(validationListDefinition.TableRef, sessionContext);
                        tables[validationListDefinition.TableRef] = storeTableMetaData;
                    }
                    else
                    {
                        storeTableMetaData = tables[validationListDefinition.TableRef];
                    }
                    // The store field is the list's StoreValue field on the list's own table.
                    FieldMetaData storeField = storeTableMetaData.Fields[validationListDefinition.StoreValue.FieldRef];

                    // Number conversions
                    if (storeField.DataType == DBDataType.Decimal)
                    {
                        // A store field moves only forward along Decimal, Money, Number,
                        // Percentage, Integer. A Money store field with an Integer base field
                        // becomes Integer, while an Integer store field with a Money base field
                        // stays Integer.
                        if (baseField.DataType == DBDataType.Money ||
                            baseField.DataType == DBDataType.Number ||
                            baseField.DataType == DBDataType.Percentage ||
                            baseField.DataType == DBDataType.Integer)
                        {
                            storeField.DataType = baseField.DataType;
                            isFieldDataTypeModified = true;
                        }
                    }

                    // These checks are not chained with else, so a store field changed above is
                    // tested again. By then it equals the base type and matches none of the later
                    // conditions.
                    if (storeField.DataType == DBDataType.Money)
                    {
                        if (baseField.DataType == DBDataType.Number ||
                            baseField.DataType == DBDataType.Percentage ||
                            baseField.DataType == DBDataType.Integer)
                        {
                            storeField.DataType = baseField.DataType;
                            isFieldDataTypeModified = true;
                        }
                    }

                    if (storeField.DataType == DBDataType.Number)
                    {
                        if (baseField.DataType == DBDataType.Percentage ||
                            baseField.DataType == DBDataType.Integer)
                        {
                            storeField.DataType = baseField.DataType;
                            isFieldDataTypeModified = true;
                        }
                    }

                    if (storeField.DataType == DBDataType.Percentage &&
                        baseField.DataType == DBDataType.Integer)
                    {
                        storeField.DataType = baseField.DataType;
                        isFieldDataTypeModified = true;
                    }

                    // Text conversions
                    if ((storeField.DataType == DBDataType.Text &&
                        baseField.DataType == DBDataType.LongText) ||
                        (storeField.DataType == DBDataType.Url &&
                        baseField.DataType == DBDataType.HtmlText) ||
                        (storeField.DataType == DBDataType.Email &&
                        baseField.DataType == DBDataType.TextArea)
                        )
                    {
                        // Only three text pairs are converted: Text to LongText, Url to HtmlText
                        // and Email to TextArea. Any other text mismatch is left as it is.
                        storeField.DataType = baseField.DataType;
                        isFieldDataTypeModified = true;
                    }

                    // The flag is reset for each entry at the top of the loop, so it marks only
                    // the store table of the current entry.
                    if (isFieldDataTypeModified &&
                        !changedTableRefs.Contains(validationListDefinition.TableRef))
                    {
                        changedTableRefs.Add(validationListDefinition.TableRef);
                    }
                }
            }
            // Saving waits until every entry is processed, so several changes to one table go out
            // in a single save.
            foreach (var tableRefKey in changedTableRefs)
            {
                var msg = $"Autofix:Updating tableRef '{tableRefKey}'";
                _logAccess.LogInfo("MetaDataValidator",
                    SubSystemID.AppServer_SC_Infrastructure,
                    LoggingContext.FromSessionContext(sessionContext),
                    msg);
                DDLResult result = BusinessObjectCtrl.SaveBusinessObject(
                                                sessionContext,
                                                tables[tableRefKey],
                                                new Dictionary<string, string>(),
                                                new Dictionary<string, string>(),
                                                new List<string>(),
                                                tables[tableRefKey].LastModified,
                                                tables[tableRefKey].LastModified,
                                                false,
                                                "DoNothing");
                // A failed save does not stop the loop. Its errors are joined with no separator
                // into one ErrorElement keyed by the table ref.
                if (!result.Ok)
                {
                    errorElements.Add(
                        new ErrorElement(tableRefKey, "", string.Concat(result.Errors.ToArray())));
                }
                
            }
            // An empty array means every changed table saved, or no store field needed changing.
            return errorElements.ToArray();
        }
    }
}
