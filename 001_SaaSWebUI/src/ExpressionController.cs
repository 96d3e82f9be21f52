/*
 * Serves the expression editor. It parses expression text into metadata with validation messages,
 * prints metadata back to text, and gathers what the editor's fields tree shows. That tree holds
 * functions, time zones, stored values, prompts, related business objects and stored expressions.
 * Results are ordered by category or name so the lists are stable. Function and expression rows
 * are string arrays whose positions carry meaning: name first, then category, then a third slot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using DataLayer;
using static DataLayer.ExpressionStatus;
using DataLayer.Expressions;
using HEAT.Form;
using HEAT.ServiceCatalog.Models.ServiceReq;
using HEAT.ServiceCatalog.Models.ServiceReqTemplateParam;
using HEAT.ServiceCatalog.Validation;
using JsonReadWrite;
using SaaS.Shared;
using SaaS.WebUI.Extensions;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using SaaS.WebUI.Services;
using ExpressionHelper = HEAT.Form.FormServiceController.ExpressionHelper;

namespace SaaS.WebUI
{
  /// <summary>
  /// Request shape for GetFieldsTreeData. The boolean flags choose whether function and time-zone
  /// lists are loaded, and the table references choose which table definitions are added.
  /// </summary>
  public class FieldsTreeRequest
  {
    public string Context;
    public string OtherTableRef;
    public string TableRef;
    public string OtherFieldDesignator;
    public bool LoadFunctions;
    public bool LoadTimeZones;
    public string TableDesignator;
  }

  public class ExpressionController
  {
    /// <summary>
    /// Copies each validation and transformation flag from expressionData into a Status. The
    /// parser, printer and message composer below all read and write that Status.
    /// </summary>
    public static ParseExpressionResult ParseExpression(ExpressionData expressionData, ISessionContext SessionContext)
    {
      var retVal = new ParseExpressionResult(expressionData);
      var status = new Status(SessionContext, expressionData.TableRef, expressionData.OtherTableRef)
      {
        doDetailedValidation = expressionData.DoDetailedValidation,
        doTransformations = expressionData.DoTransformations,
        doNotCheckOtherFields = expressionData.DoNotCheckOtherFields,
        doNotCheckFields = expressionData.DoNotCheckFields,
        fieldName = expressionData.FieldName,
        doSuggestions = expressionData.DoSuggestions,
        functionEvalContext = expressionData.EvalContext,
        businessRuleConfiguration = expressionData.BusinessRuleConfiguration,
        outerTableRef = expressionData.OuterTableRef,
        fieldTableRef = expressionData.FieldTableRef,
        storedExpressionId = expressionData.RecId
      };

      // Form fields are wrapped in one template parameter category so a request field resolver can
      // resolve them. The resolver is built while a Connection is open.
      if (expressionData.FormFields != null && expressionData.FormFields.Any())
      {
        using (var connection = new Connection(SessionContext))
        {
          status.fieldResolvers = new List<IFieldResolver>
          {
            RequestFieldResolver.Create(SessionContext, connection, null, null,
              new List<scServiceReqTemplateParamCategory>()
              {
                new scServiceReqTemplateParamCategory()
                {
                  lstParameters = expressionData.FormFields
                }
              })
          };
        }
      }

      if (!String.IsNullOrEmpty(expressionData.OtherTableDesignator))
      {
        status.otherTableDesignator = expressionData.OtherTableDesignator;
      }

      var expression = ExpressionParser2.ParseExpression(expressionData.Expression,
                                                         expressionData.FieldType,
                                                         status);

      retVal.ErrorMessages = status.ErrorMessages.ToList();
      retVal.Expression = expression;
      retVal.HasError = status.HasErrors();

      // Without parse errors the parsed tree is pretty-printed. Otherwise the original text is
      // returned with error references inserted, because no usable tree exists. HasError also
      // counts non-parse errors, so printed text can come back with HasError true.
      if (!status.HasParseErrors())
      {
        retVal.ExpressionText = ExpressionPrinter.ExpressionToString(expression, SessionContext, null, 80, status);
      }
      else
      {
        retVal.ExpressionText = status.InsertParseErrorReferences(expressionData.Expression);
      }

      retVal.errors = status.ComposeMessage();

      return retVal;
    }

    /// <summary>
    /// Each row is [name, category], sorted by category and then by name.
    /// </summary>
    public static List<string[]> GetAllExpressionFunctions(string applicationContext, bool checkScope = false)
    {
      return ExpressionFunction.GetSupportedFunctions(applicationContext, checkScope)
                                  .Select(f => new[] { f.Name, f.Category })
                                  .OrderBy(sarr => sarr[1])
                                  .ThenBy(sarr => sarr[0])
                                  .ToList();
    }

    /// <summary>
    /// When hasBusinessObjectContext is true, functions that require a business object context are
    /// dropped. When the EnableSimplifiedExpressionEditor constant is set, each row gets a third
    /// element holding the JSON of its argument details.
    /// </summary>
    private static List<string[]> GetAllFunctions(string applicationContext, bool hasBusinessObjectContext, ISessionContext context)
    {
      var globalConstants = GlobalConstantController.getAllGlobalConstants(context);
      var enableSimplifiedExpressionEditor = globalConstants.AsBool("EnableSimplifiedExpressionEditor");

      return ExpressionFunction.GetSupportedFunctions(applicationContext)
                                  .Where(f => !hasBusinessObjectContext || !f.RequiresBOContext)
                                  .Select(f => enableSimplifiedExpressionEditor ? new[] { f.Name, f.Category, JsonSerializer.Instance.Serialize(f.ArgumentBasicDetails) } : new[] { f.Name, f.Category })
                                  .OrderBy(sarr => sarr[1])
                                  .ThenBy(sarr => sarr[0])
                                  .ToList();
    }

    public static List<IStoredExpressionMetaData> GetAllStoredExpressions(ISessionContext context)
    {
      return Meta.Readonly.GetAll<IStoredExpressionMetaData>(context).ToList();
    }

    public static FieldsTreeData GetFieldsTreeData(FieldsTreeRequest request, ISessionContext context)
    {
      var ret = new FieldsTreeData()
      {
        TableDesignator = request.TableDesignator
      };

      if (request.LoadFunctions)
      {
        // The caller passes true for an empty TableRef, so table-less requests lose the functions
        // that need a business object. Knowledge Statistics functions are kept only for the
        // FRS_Knowledge# table.
        ret.Functions = GetAllFunctions(request.Context, string.IsNullOrEmpty(request.TableRef), context);

        if (!IsKnowledgeBo(request.TableRef))
        {
          RemoveFunctionsInCategory(ret.Functions, "Knowledge Statistics");
        }
      }

      if (request.LoadTimeZones)
      {
        ret.TimeZones = new SaaS.WebUI.Services.FormService().GetTimezoneData();
      }

      // Only names are kept for stored values, while stored prompts keep id, name and association.
      var controller = new StoredValueService(false);
      var svRes = controller.ListStoredValues();
      ret.StoredValues = svRes.StoredValues.Select(i => i.Name).ToList();

      var spcontroller = new StoredPromptService(false);
      var spres = spcontroller.ListStoredPrompts();
      ret.StoredPrompts = spres.StoredPrompts.Select(prompt => new FormServiceController.StoredPromptRecord
      {
        StoredPromptId = prompt.RecId,
        StoredPromptName = prompt.PromptName,
        Association = prompt.Association
      }).ToList();
      
      ret.OtherBOs = new List<TableOrRef>();

      if (!String.IsNullOrEmpty(request.OtherTableRef))
      {
        var ftd = DesignerController.GetFieldsTreeData(request.OtherTableRef, String.Empty, context);
        ret.OtherBOs.Add(ftd.TableDef);
      }

      if (!String.IsNullOrEmpty(request.TableRef))
      {
        var ftd = DesignerController.GetFieldsTreeData(request.TableRef, String.Empty, context);

        ret.TableDef = ftd.TableDef;
        ret.ServReqTemplates = ftd.ServReqTemplates;

        // For a complex field, the related table comes from the validation list's TableRef when
        // the field is validated, or from the linked field's LinkTableRef when it is a link field.
        // Nothing is added if neither yields a reference.
        if (!String.IsNullOrEmpty(request.OtherFieldDesignator))
        {
          var itmd = Meta.Readonly.Get<ITableMetaData>(request.TableRef, context);
          var ifmd = itmd.Fields[request.OtherFieldDesignator];

          if (ifmd != null && ifmd.IsComplexField())
          {
            string otherTableRef = null;

            if (ifmd.IsValidatedField())
              otherTableRef =
                Meta.Readonly.Get<ValidationListDefinition>(itmd.ValidatedFields[ifmd.ComplexFieldName()].ValidatorRef, context).TableRef;
            else if (ifmd.IsLinkField())
            {
              var linkedField = itmd.Fields[ifmd.ComplexFieldName()];

              if (linkedField != null && linkedField.Link != null)
                otherTableRef = linkedField.Link.LinkTableRef;
            }

            if (!String.IsNullOrEmpty(otherTableRef))
              ret.OtherBOs.Add(DesignerController.GetFieldsTreeData(otherTableRef, String.Empty, context).TableDef);
          }
        }
      }

      // Global expressions (no table) come first, then the main table's expressions under
      // reference key "this", then each related table's expressions, taking the tables in
      // case-insensitive designer-name order.
      var storedExpressionsService = new StoredExpressionsService();
      ret.Expressions = GetStoredExpressions(storedExpressionsService, null);

      if (ret.TableDef != null)
      {
        ret.Expressions.AddRange(GetStoredExpressions(storedExpressionsService, ret.TableDef, "this"));
        ret.Expressions.AddRange(ret.TableDef.TableOrRefs
          .OrderBy(table => table.DesignerName, StringComparer.InvariantCultureIgnoreCase)
          .SelectMany(table => GetStoredExpressions(storedExpressionsService, table)));
      }

      return ret;
    }

    /// <summary>
    /// Rows are [name, table display name, reference key], sorted by name ignoring case. For a null
    /// table, the category is null and the key is null unless referenceKey is given.
    /// </summary>
    private static List<string[]> GetStoredExpressions(StoredExpressionsService service, TableOrRef table, string referenceKey = null)
    {
      return service.GetAllExpressionsForObject(table?.TableRef)
                    .Select(e =>
                      new
                        {
                          ExpressionName = e.Name, CategoryByTableRef = table?.DisplayName, ReferenceKey = referenceKey ?? table?.ReferenceKey
                        })
                    .OrderBy(x => x.ExpressionName, StringComparer.InvariantCultureIgnoreCase)
                    .Select(x => new[] { x.ExpressionName, x.CategoryByTableRef, x.ReferenceKey})
                    .ToList();
    }

    private static bool IsKnowledgeBo(string tableRef)
    {
      return tableRef == "FRS_Knowledge#";
    }

    private static void RemoveFunctionsInCategory(List<string[]> functions, string category)
    {
      functions.RemoveAll(x => x[1] == category);
    }

    /// <summary>
    /// Only ExpressionText is set. The JSON is printed with the pretty-print status for TableRef,
    /// and no validation runs.
    /// </summary>
    public static ParseExpressionResult ExpressionToString(ExpressionData expressionData, ISessionContext SessionContext)
    {
      var retVal = new ParseExpressionResult(expressionData);

      IExpressionMetaData expression = ParseJSON(expressionData.ExpressionJson);

      retVal.ExpressionText =
        ExpressionPrinter.ExpressionToString(expression, SessionContext,
          null, 80, ExpressionHelper.GetPrettyPrintStatus(SessionContext, expressionData.TableRef));

      return retVal;
    }

    public static ExpressionMetaData ParseJSON(string expression)
    {
      return JsonSerializer.Instance.Deserialize<ExpressionMetaData>(expression);
    }

    /// <summary>
    /// Wraps unwrapped text, so "a+b" becomes "$(a+b)". Text already starting with "$(" is returned
    /// as is, and null or empty input is returned unchanged.
    /// </summary>
    public static string GetWrappedExpression(string value)
    {
      if (!String.IsNullOrEmpty(value) && !value.StartsWith("$("))
      {
        return String.Concat("$(", value, ")");
      }

      return value;
    }
  }
}
