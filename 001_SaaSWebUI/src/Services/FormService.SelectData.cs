/*
 * Builds the data for object and validation-list select dialogs by running a grid definition
 * through GridData2 for its first page. It also reads one validation record's value in every
 * enabled culture. Grid names fall back to the table's own grid via GridNameOf, and page sizes of
 * zero or less become DefaultSelectPageSize.
 */
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using SaaS.WebUI.Handlers;

namespace SaaS.WebUI.Services
{
   public partial class FormService
   {
      private const int DefaultSelectPageSize = 50;

      /// <summary>
      /// The grid name comes from gridName, then p.gridName, then the grid found for p.tableRef.
      /// Rows start at 0, so only the first page is returned.
      /// </summary>
      private static HEAT.Form.FormServiceController.ObjectSelectData GetObjectSelectData(HEAT.Form.FormServiceController.ObjectSelectParams p, string gridName, int pageSize, ISessionContext sessionContext)
      {
         var gridParams = new GridParams
         {
            GridDefName = !string.IsNullOrEmpty(gridName) ? gridName : (!string.IsNullOrEmpty(p.gridName) ? p.gridName : GridNameOf(p.tableRef, sessionContext)),
            PageSize = pageSize > 0 ? pageSize : DefaultSelectPageSize,
            StartRow = 0
         };

         return new HEAT.Form.FormServiceController.ObjectSelectData
         {
            objectType = p.tableRef,
            gridData = new GridData2(gridParams, sessionContext).GetRows()
         };
      }

      /// <summary>
      /// Returns the first page of the link table's grid, filtered by the caller's conditions. When
      /// a search value is typed outside advanced search, a "-&gt;" condition on the display value
      /// field is added as well.
      /// </summary>
      private static HEAT.Form.FormServiceController.ValidationListSelectData GetValidationListSelectData(LinkFieldSelectParams p, string gridName, int pageSize, string linkTableRef,
         HEAT.Form.FormServiceController.ValidationDisplayValueFields displayValueFields, ISessionContext sessionContext, List<SearchCondition> condition)
      {
         if (string.IsNullOrEmpty(gridName))
            gridName = GridNameOf(linkTableRef, sessionContext);

         // Copies the caller's conditions so that adding the search condition leaves their list
         // unchanged.
         var query = condition != null ? new List<SearchCondition>(condition) : new List<SearchCondition>();
         if (!string.IsNullOrEmpty(p.searchValue) && p.linkFieldSelectMode != LinkFieldSelectMode.AdvancedSearch && displayValueFields != null)
         {
            query.Add(new SearchCondition
            {
               ObjectId = linkTableRef,
               JoinRule = "AND",
               Condition = "->",
               ConditionType = SearchConditionType.Field,
               FieldName = displayValueFields.displayValue,
               FieldValue = p.searchValue
            });
         }

         var gridParams = new GridParams
         {
            GridDefName = gridName,
            PageSize = pageSize > 0 ? pageSize : DefaultSelectPageSize,
            StartRow = 0
         };
         // SearchInfo stays unset when there are no conditions, so the grid is read unfiltered.
         if (query.Count > 0)
         {
            gridParams.SearchInfo = new GridSearchInfo { ObjectName = linkTableRef, Query = query };
         }

         return new HEAT.Form.FormServiceController.ValidationListSelectData
         {
            gridName = gridName,
            tableRef = linkTableRef,
            gridData = new GridData2(gridParams, sessionContext).GetRows(),
            validationDisplayValueFields = displayValueFields
         };
      }

      // the object's own list, as the select dialogs find it when they name none
      private static string GridNameOf(string tableRef, ISessionContext sessionContext)
      {
         var grid = MetadataUtils.FindByTableRef<IGridMetaData>(tableRef, sessionContext);
         return grid != null ? grid.Name : tableRef;
      }

      /// <summary>
      /// Returns an anonymous object with one column per language. The validated field itself comes
      /// first; then, only when the field is localizable, one column follows for each enabled
      /// culture except the default language pack. With two such cultures, AllFieldsCount is 3 and
      /// data holds one row of three values. GetTableMeta throws when the table is unknown.
      /// </summary>
      private static object GetValidationRecLocalizedValues(string tableRef, string validatedFieldRef, string objectId, ISessionContext sessionContext)
      {
         var tableMeta = GetTableMeta(tableRef, sessionContext);
         var allFields = new List<AdminAPI.LocalizedField> { new AdminAPI.LocalizedField(validatedFieldRef) };
         IFieldMetaData field;
         if (tableMeta.Fields.TryGetValue(validatedFieldRef, out field) && field.IsLocalizable)
         {
            foreach (var culture in LocalizationController.GetEnabledCultures(sessionContext).Where(c => !c.LanguagePack.Equals(Global.Localization.DefaultLanguagePack)))
            {
               allFields.Add(new AdminAPI.LocalizedField(validatedFieldRef, ObjectTableMap.GetLocalizedFieldNameByFieldAndCulture(validatedFieldRef, culture.LanguagePack), culture.LanguagePack, culture.DisplayName));
            }
         }

         var query = new Query();
         query.AddTable(tableMeta.TableName);
         query.AddFields(allFields.Select(f => f.QueryName).ToArray());
         var keyField = tableMeta.PrimaryKeyFieldRef;
         query.AddWhere(r => r.tf[keyField] == (DataValue)objectId);

         // When no record matches, every column of the row keeps null.
         var row = new object[allFields.Count];
         using (var conn = new Connection(sessionContext))
         {
            query.Connection = conn;
            foreach (var record in query)
            {
               for (var i = 0; i < allFields.Count; i++)
               {
                  // Null values become empty strings; the loop stops after the first record
                  // matched by the primary key.
                  row[i] = record.tf[allFields[i].QueryName].GetValue() ?? string.Empty;
               }
               break;
            }
         }

         return new
         {
            allFields = allFields.Select(f => new { name = f.Name, language = f.Language, cultureDisplayName = f.CultureDisplayName }),
            data = new List<object[]> { row },
            AllFieldsCount = allFields.Count,
            tableRef = tableRef,
            IsLocalizedData = true
         };
      }
   }
}
