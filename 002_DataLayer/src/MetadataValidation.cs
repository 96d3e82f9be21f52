/*
 * Checks table, field and grid metadata definitions and reports the first problem found as a false
 * result plus a message. Table validation checks the table name through DbValidationInfo, then
 * checks each stored field's name and its type-specific size limits through the private field
 * check, and finally enforces the stored-column count limits. Grid validation loads the grid's
 * table through Meta.Readonly and resolves every column's field reference against it. Where a
 * reference names relationships, it walks across the related tables.
 */
using System.Linq;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using ServiceManager.Logging;

namespace DataLayer
{
  public static class MetadataValidation
  {
    private static readonly LogAccess _logger = new LogAccess();

    /// <summary>
    /// Text and NVarcharMax allow up to 8000, Nvarchar and Varchar up to 4000, and DecimalNumber a
    /// precision up to 28. Any other data type passes without a check.
    /// </summary>
    private static bool Validate(this IFieldMetaData field, out string message)
    {
      message = string.Empty;

      switch (field.DataType)
      {
        case MetaDataDefinition.DBDataType.Text:
        case MetaDataDefinition.DBDataType.NVarcharMax:
          if (field.Length > 8000)
          {
            message = S._S("Field \"{0}\" length is too long. Maximum length is {1}", field.FieldName, 8000);
            return false;
          }
          break;

        case MetaDataDefinition.DBDataType.Nvarchar:
        case MetaDataDefinition.DBDataType.Varchar:
          if (field.Length > 4000)
          {
            message = S._S("Field \"{0}\" length is too long. Maximum length is {1}", field.FieldName, 4000);
            return false;
          }
          break;

        case MetaDataDefinition.DBDataType.DecimalNumber:
          // Length serves as the precision here, and the scale may not exceed it. For example,
          // length 10 with scale 12 fails even though 10 is under 28, and the message still speaks
          // of precision.
          if (field.Length > 28 || field.Scale > field.Length)
          {
            message = S._S("Field \"{0}\" precision is too large. Maximum precision is {1}", field.FieldName, 28);
            return false;
          }
          break;
      }

      return true;
    }

    public static bool Validate(this ITableMetaData table, out string message)
    {
      message = string.Empty;

      var validMessage = string.Empty;
      if (!DbValidationInfo.IsTableNameValid(table.TableName, ref validMessage))
      {
        message = S._S("Incorrect table name: {0}", validMessage);
        return false;
      }

      if (table.Fields.Count == 0)
      {
        message = S._S("Table \"{0}\" does not have any column.", table.DesignerName);
        return false;
      }

      // Only stored fields are counted and checked. A non-stored field is skipped entirely,
      // including its name check.
      int storedFieldCount = 0;
      foreach (var field in table.Fields.Values)
      {
        if (field.Stored)
        {
          storedFieldCount++;

          validMessage = string.Empty;
          if (!DbValidationInfo.IsFieldNameValid(field.FieldName, ref validMessage))
          {
            message = S._S("Incorrect field name: {0}", validMessage);
            return false;
          }

          string fieldMessage;
          if (!field.Validate(out fieldMessage))
          {
            message = S._S("Field {0} is invalid. {1}", field.FieldName, fieldMessage);
            return false;
          }
        }
      }

      // This catches a table whose fields exist but are all non-stored, a case the empty-fields
      // check above lets through.
      if (storedFieldCount == 0)
      {
        message = S._S("Table \"{0}\" does not have any stored column", table.DesignerName);
        return false;
      }

      if (storedFieldCount > 1024)
      {
        message = S._S("Too many columns in table \"{0}\"", table.DesignerName);
        return false;
      }

      return true;
    }

    public static bool Validate(this IGridMetaData grid, ISessionContext sessionContext, out string message)
    {
      message = string.Empty;

      // A null grid throws, while every other failure returns false with a message.
      if (grid == null)
      {
        throw new System.ArgumentNullException(nameof(grid), "Validated metadata cannot be null.");
      }

      var table = Meta.Readonly.Get<ITableMetaData>(grid.TableRef, sessionContext);

      if (table == null)
      {
        message = S._S("List {0} definition is invalid: Table {1} is not found.", grid.Name, grid.TableRef);
        return false;
      }

      // Columns whose FieldRef starts with "[join:" are skipped without any check.
      foreach (var column in grid.Columns.Where(c => !c.FieldRef.StartsWith("[join:")))
      {
        var fieldRef = column.FieldRef;

        if (fieldRef.StartsWith("$(["))
        {
          // conditional expression
          int idx = fieldRef.LastIndexOf("$(", System.StringComparison.Ordinal) + 2;
          // The inner reference is the text between the last "$(" and the last ")". For
          // "$([Rel.X]Name)", idx is 2 and len is 11, giving "[Rel.X]Name".
          int len = fieldRef.LastIndexOf(")", System.StringComparison.Ordinal) - idx;
          fieldRef = fieldRef.Substring(idx, len);
        }

        if (fieldRef.StartsWith("["))
        {
          // Splitting on ']' turns "[A.B]Name" into "[A.B" and "Name". Segments starting with '['
          // are relationships, and the others are field names looked up on the table reached so
          // far.
          var arr = fieldRef.Split(new char[] { ']' });
          bool hasRelationship = false;
          ITableMetaData actualTable = table;

          for (int i = 0; i < arr.Length; i++)
          {
            if (arr[i].StartsWith("["))
            {
              // A relationship segment that comes after a field segment makes the reference
              // invalid.
              if (hasRelationship)
              {
                message = S._S("List {0} definition is invalid: unexpected fieldRef in column {1}.", grid.Name, column.Header);
                return false;
              }

              var relationship = arr[i].Substring(1); // remove [
              // The relationship key must exist on the current table or, when that table is a
              // group member, on its parent table.
              if (!actualTable.Relationships.ContainsKey(relationship))
              {
                if (!actualTable.IsGroupMember() ||
                    !actualTable.GetParentTable(sessionContext, null).Relationships.ContainsKey(relationship))
                {
                  message = S._S("List {0} definition is invalid: relationship {1} is not found in the table {2}.", grid.Name, relationship, actualTable.TableRef);
                  return false;
                }
              }

              // The text before the first '.' of the relationship key names the next table. For
              // "A.B", the walk moves to table "A".
              var tableRef = relationship.Substring(0, relationship.IndexOf(".", System.StringComparison.Ordinal));
              actualTable = Meta.Readonly.Get<ITableMetaData>(tableRef, sessionContext);
              if (actualTable == null)
              {
                message = S._S("List {0} definition is invalid: table {1} is not found.", grid.Name, tableRef);
                return false;
              }
            }
            else
            {
              if (!actualTable.Fields.ContainsKey(arr[i]))
              {
                message = S._S("List {0} definition is invalid: Field {1}.{2} is required for column {3}.", grid.Name, actualTable.TableRef, arr[i], column.Header);
                return false;
              }

              hasRelationship = true;
            }
          }

          // A reference made only of relationship segments, with no field name, is rejected.
          if (!hasRelationship)
          {
            message = S._S("List {0} definition is invalid: unexpected fieldRef in column {1}.", grid.Name, column.Header);
            return false;
          }
        }
        else if (fieldRef.Contains("->"))
        {
          // References containing "->" are only logged and pass validation unchecked.
          _logger.LogInfo($"{ErrorCode.IndexOutOfRange}", SubSystemID.MDF_GENERAL, new LoggingContext(sessionContext.ApplicationID()), $"List {grid.Name} definition contains RelationshipV2 field reference {grid.TableRef}.{fieldRef} in column {column.Header}, which is currently not validated.");
        }
        else
        {
          // A plain field name must exist directly on the grid's own table.
          if (!table.Fields.ContainsKey(fieldRef))
          {
            message = S._S("List {0} definition is invalid: Field {1}.{2} is required for column {3}.", grid.Name, grid.TableRef, fieldRef, column.Header);
            return false;
          }
        }
      }

      return true;
    }
  }
}
