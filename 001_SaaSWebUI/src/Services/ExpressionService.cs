/*
 * Exposes expression-editor operations as script-callable web methods; each public method runs
 * SessionAssert (ParseExpressions does so through ParseExpression) and then hands the work to
 * ExpressionController with the request's SessionContext. ParseExpression is the one with its own
 * logic. It rewrites the incoming ExpressionData in place, normalising table references and
 * filling in FieldType from table metadata. For business-rule expressions it also points the
 * other-table reference at a linked or validation-list table before parsing. GetFieldType is the
 * private metadata lookup that both field-type branches share.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Web.Services;
using System.Web;
using System;
using System.Web.Script.Serialization;
using System.Web.Script.Services;
using System.Data.SqlClient;
using DataLayer;
using DataLayer.Builders;
using DataLayer.Builders.Validator;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using DataLayer.Extensions;
using MetaDataDefinition;

namespace SaaS.WebUI.Services
{
  [System.ComponentModel.ToolboxItem(false)]
  [ScriptService]
  [GenerateScriptType(typeof(Currency))]
  public class ExpressionService : AppWebService
  {
    public ExpressionService() {}
    public ExpressionService(Microsoft.AspNetCore.Http.HttpContext httpContext) :base(httpContext) { }

    [WebMethod(Description = "", EnableSession = false)]
    public List<string[]> GetAllExpressionFunctions(string applicationContext)
    {
      SessionAssert(500);
      // The second argument is true only when applicationContext equals the name of
      // EvalContext.Client, e.g. "Client" gives true and "BusinessRule" gives false; the string
      // comparison is case-sensitive.
      return ExpressionController.GetAllExpressionFunctions(applicationContext, applicationContext == ExpressionFunction.EvalContext.Client.ToString());
    }

    [WebMethod(EnableSession = false, Description = "Returns Functions and TimeZones")]
    public FieldsTreeData GetFieldsTreeData(FieldsTreeRequest request)
    {
      SessionAssert(500);
      return ExpressionController.GetFieldsTreeData(request, SessionContext);
    }

    [WebMethod]
    public ParseExpressionResult ParseExpression(ExpressionData expressionData)
    {
      SessionAssert(500);
      // Both table references are normalised before any lookup below, because GetFieldType and the
      // business-rule block use them as metadata keys.
      if(!string.IsNullOrEmpty(expressionData.TableRef))
      {
        expressionData.TableRef = expressionData.TableRef.TableRefFromRelationshipKey();
      }
      if(!string.IsNullOrEmpty(expressionData.OtherTableRef))
      {
        expressionData.OtherTableRef = expressionData.OtherTableRef.TableRefFromRelationshipKey();
      }

      // FieldName takes precedence over OtherFieldDesignator; when no table or field is found,
      // GetFieldType returns null and the caller-supplied FieldType is kept.
      if(!string.IsNullOrEmpty(expressionData.FieldName))
      {
        expressionData.FieldType = GetFieldType(expressionData.TableRef, expressionData.FieldName) ?? expressionData.FieldType;
      }
      else if(!string.IsNullOrEmpty(expressionData.OtherFieldDesignator) && !string.IsNullOrEmpty(expressionData.OtherTableRef))
      {
        expressionData.FieldType = GetFieldType(expressionData.OtherTableRef, expressionData.OtherFieldDesignator) ?? expressionData.FieldType;
      }

      // Only business-rule expressions that name another field get OtherTableRef retargeted;
      // OtherTableRef is used when set, otherwise TableRef, and a missing object or field throws
      // instead of parsing.
      if(!string.IsNullOrEmpty(expressionData.OtherFieldDesignator) && expressionData.EvalContext == ExpressionFunction.EvalContext.BusinessRule)
      {
        var boName = string.IsNullOrEmpty(expressionData.OtherTableRef)
                       ? expressionData.TableRef
                       : expressionData.OtherTableRef;
        var boMetaData = Meta.Writable.Get<TableMetaData>(boName, SessionContext);
        if(boMetaData == null)
          throw new Exception(string.Format("Business object was not found: {0}", boName));

        if(!boMetaData.Fields.ContainsKey(expressionData.OtherFieldDesignator))
          throw new Exception(string.Format("Field {0} was not found in business object {1}", expressionData.OtherFieldDesignator,
                                            boName));

        var fieldMetaData = boMetaData.Fields[expressionData.OtherFieldDesignator];
        // A component-id or link-id field is swapped for its complex field, and the designator is
        // rewritten so the link and validation checks below examine that field.
        if(fieldMetaData.IsComponentIdField() || fieldMetaData.IsLinkIdField())
        {
          fieldMetaData = boMetaData.Fields[fieldMetaData.ComplexFieldName()];
          expressionData.OtherFieldDesignator = fieldMetaData.FieldName;
        }

        if(fieldMetaData.Link != null && fieldMetaData.Link.LinkTableRef != null)
        {
          expressionData.OtherTableRef = fieldMetaData.Link.LinkTableRef;
          if(string.IsNullOrEmpty(expressionData.OtherTableDesignator))
          {
            expressionData.OtherTableDesignator = "LinkedObject";
          }
        }
        // A validated field's validation-list table overrides any link table set above; the
        // designator becomes "ValidationList" only if still empty, so one already set to
        // "LinkedObject" is kept.
        string validationListTableRef = null;
        if(boMetaData.ValidatedFields.ContainsKey(expressionData.OtherFieldDesignator))
        {
          validationListTableRef = Meta.Readonly.Get<ValidationListDefinition>(boMetaData.ValidatedFields[expressionData.OtherFieldDesignator].ValidatorRef,
                                                                      SessionContext).TableRef;
        }
        if(!string.IsNullOrEmpty(validationListTableRef))
        {
          expressionData.OtherTableRef = validationListTableRef;
          if(string.IsNullOrEmpty(expressionData.OtherTableDesignator))
          {
            expressionData.OtherTableDesignator = "ValidationList";
          }
        }
      }

      return ExpressionController.ParseExpression(expressionData, SessionContext);
    }

    [WebMethod]
    public IEnumerable<ParseExpressionResult> ParseExpressions(ExpressionData[] expressions)
    {
      // Results keep input order; an exception from any item ends the whole batch, and an empty
      // array yields an empty list.
      var results = new List<ParseExpressionResult>(expressions.Length);

      for(int i = 0; i < expressions.Length; i++)
      {
        var result = ParseExpression(expressions[i]);
        results.Add(result);
      }

      return results;
    }

    [WebMethod]
    public ParseExpressionResult ExpressionToString(ExpressionData expressionData)
    {
      SessionAssert(500);
      return ExpressionController.ExpressionToString(expressionData, SessionContext);
    }

    [WebMethod(Description = "Returns all Stored Expressions")]
    public List<IStoredExpressionMetaData> GetAllStoredExpressions()
    {
      SessionAssert(500);
      return ExpressionController.GetAllStoredExpressions(SessionContext);
    }

    /// <summary>
    /// Reads the writable metadata store and maps the field's DataType to an expression type name;
    /// returns null when the table or the field is absent.
    /// </summary>
    private string GetFieldType(string tableRef, string fieldName)
    {
      FieldMetaData md;

      var tableMetaData = Meta.Writable.Get<TableMetaData>(tableRef, SessionContext);
      if(tableMetaData == null || !tableMetaData.Fields.TryGetValue(fieldName, out md))
        return null;
      return ExpressionParser2.ToExpressionType(md.DataType);
      
    }
  }
}
