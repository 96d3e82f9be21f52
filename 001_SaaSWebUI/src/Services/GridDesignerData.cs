/*
 * Plain data-carrier classes with public fields and no methods; each bundles values that travel
 * together, such as a grid's metadata with its table definition and modification time, the lists
 * that populate a fields tree, the result of a definition update, and a form's control property
 * values.
 */
using HEAT.Form;
using MetaDataDefinition.Revisions.R1;
using System;
using System.Collections.Generic;

namespace SaaS.WebUI.Services
{
  public class FieldsTreeDef
  {
    public string TableRef;
    public string TableDesignator;
  }

  public class GridDesignerData
  {
    //Grid config data for grid designer
    public GridMetaData GridMeta;
    public DataLayer.TableOrRef TableDef;
    /// <summary>
    /// Kept together with the grid metadata so a timestamp accompanies the definition it describes.
    /// </summary>
    public DateTime LastModified;
  }

  public class FieldsTreeData
  {
    public DataLayer.TableOrRef TableDef;
    public string TableDesignator;
    public List<DataLayer.ServReqTemplateParams> ServReqTemplates;
    public List<DataLayer.TableOrRef> OtherBOs;
    public System.Collections.Generic.IEnumerable<FormServiceController.TimezoneRecord> TimeZones;
    public List<string[]> Functions;
    public List<string[]> Expressions;
    public List<string> StoredValues;
    public List<FormServiceController.StoredPromptRecord> StoredPrompts;
  }

  public class UpdateDefResponse
  {
    /// <summary>
    /// Success flag; message holds accompanying text, and the four timestamps report separate
    /// modification times for the definition, the primary and foreign sides, and the table.
    /// </summary>
    public Boolean ok;
    public string message;
    public DateTime lastmodifieddate;
    public DateTime primaryLastModified;
    public DateTime foreignLastModified;
    public DateTime tablelastmodifieddate;
  }

  public class FormChanges
  {
    public string formDef;
  }

  public class GetControlPropertiesResult
  {
    public string formName;
    public string sourceType;
    public string sourceKey;
    /// <summary>
    /// Property values keyed by name; values are typed as object, so any type can be stored.
    /// </summary>
    public Dictionary<string, object> values;
  }
}
