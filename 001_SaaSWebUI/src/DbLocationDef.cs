/*
 * Describes where a stored value lives: DbLocation picks the kind of place, and that kind decides
 * which of TableName, FieldName, PropertyName and ObjectRef carry meaning. AddressString turns the
 * combination into one readable line.
 */
using System;
using System.Collections.Generic;
using System.Web;

namespace SaaS.WebUI {
  [Serializable]
  public class DbLocationDef {
    public DbLocation DbLocation { get; set; }
    public string TableName { get; set; } //location type = table
    public string FieldName { get; set; } //location type = table
    public string PropertyName { get; set; } //A = table/field/fieldinstance; B = form/quick-action;
    public string ObjectRef { get; set; } //location type = form/quick-action
    /// <summary>
    /// Each case reads only the fields its kind uses, and a null field prints as empty text. For
    /// example, a Table location with TableName "Users", FieldName "Name" and PropertyName "42"
    /// gives: Table 'Users' field 'Name' in record 42.
    /// </summary>
    public string AddressString {
      get {
        switch (DbLocation) {
          case DbLocation.None:
            return "Undefined";
          case DbLocation.Table:
            return $"Table '{TableName}' field '{FieldName}' in record {PropertyName}";
          case DbLocation.FormMetaData:
            return $"Form in {ObjectRef}:{PropertyName}";
          case DbLocation.GridMetaData:
            return $"List in {ObjectRef}:{PropertyName}";
          case DbLocation.QuickAction:
            return $"Quick Action '{ObjectRef}' Property '{PropertyName}'";
          case DbLocation.LayoutMetaData:
            return $"Layout in {ObjectRef}:{PropertyName}";
          case DbLocation.RoleWindowMetaData:
            return $"Role '{ObjectRef}' Property {PropertyName}";
          case DbLocation.SearchDefinition:
            return $"Search '{ObjectRef}' Property '{PropertyName}'";
          case DbLocation.TableMetaData:
            return $"Object '{ObjectRef}' Property {PropertyName}";
          case DbLocation.Dashboard:
            return $"Dashboard '{ObjectRef}' in {PropertyName}";
          case DbLocation.DashboardPart:
            return $"Dashboard Part '{ObjectRef}' in {PropertyName}";
          case DbLocation.EFTable:
            // ObjectRef is appended after a slash only when it holds non-whitespace text, so the
            // result ends in "record 7/abc" rather than "record 7".
            if(string.IsNullOrWhiteSpace(ObjectRef)) { return $"EF Table '{TableName}' Field '{FieldName}' in record {PropertyName}"; }
            else { return $"EF Table '{TableName}' Field '{FieldName}' in record {PropertyName}/{ObjectRef}"; }
          // Kinds with no case of their own fall back to listing the kind and all four fields.
          // This includes numeric values with no enum name, which print as their number.
          default:
            if(DbLocation.ToString() == string.Empty) { return $"Unsupported location type"; }
            else return $"'{DbLocation}' : '{TableName}' - '{FieldName}' - '{PropertyName}' ({ObjectRef})";
        }
      }
    }
  }
}
