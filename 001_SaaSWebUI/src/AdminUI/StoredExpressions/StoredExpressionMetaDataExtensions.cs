/*
 * Helpers on StoredExpressionMetaData that normalize, compare and key stored expressions, and that
 * turn XML patch elements into expression objects. Each patch parser builds an "existing" object
 * from the patch's descriptive fields and deserializes the JSON held in the patch's Definition
 * element. It passes both to EnsureValuesMatch and returns the deserialized object only when they
 * agree, otherwise null. EnsureValuesMatch first calls StandardizeData on both sides, so empty and
 * database-null values compare as null. GetPrimaryKeyMap supplies the key dictionary that the
 * change logger uses to fetch row snapshots.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using DataLayer;
using MetaDataDefinition.Revisions.R1;
using Newtonsoft.Json;

namespace SaaS.WebUI.AdminUI.StoredExpressions
{
   public static class StoredExpressionMetaDataExtensions
   {
      /// <summary>
      /// These are the element names searched for in patch XML. In update patches, First is the
      /// child element that holds the value inside Description, ExpressionPrettyText and
      /// Definition.
      /// </summary>
      private const string Description = nameof(Description);
      private const string Definition = "Definition";
      private const string ExpressionPrettyText = "ExpressionPrettyText";
      private const string First = "First";

      public static Dictionary<string, object> GetPrimaryKeyMap(this StoredExpressionMetaData storedExpression)
      {
        // Pairs the id field names declared on StoredExpressionMetaData with the parts Meta.GetId
        // extracts from Id. Zip stops at the shorter sequence, so extra names or values are
        // dropped, and a repeated field name would make ToDictionary throw.
        var idFields = MetaDataDefinition.Attributes.IdAttribute.GetIdField(typeof(StoredExpressionMetaData));
        var ids = Meta.GetId(storedExpression.Id);

        return idFields.Zip(ids, (k,v) => new {k, v}).ToDictionary(x => x.k, x => (object) x.v);
      }

      public static void StandardizeData(this StoredExpressionMetaData storedExpression)
      {
         // An empty TableRef becomes null, so an unassociated expression compares equal whether it
         // arrived as "" or null.
         if (storedExpression.TableRef == string.Empty)
            storedExpression.TableRef = null;

         if (storedExpression.Description == string.Empty || storedExpression.Description == DataAccess.DbNull)
            storedExpression.Description = null;
      }

      public static StoredExpressionMetaData ParseInsertPatchToStoredExpression(this XElement definition)
      {
         string oldDefinition = definition.Descendants(Definition)
            .FirstOrDefault()?.Value;

         // The whole element is converted to indented JSON with the root omitted, so its child
         // elements become top-level properties that deserialize into StoredExpressionMetaData.
         string convertToJson = JsonConvert.SerializeXmlNode(new XmlDocument().ReadNode(definition.CreateReader()), Newtonsoft.Json.Formatting.Indented, true);

         var existingStoredExpression = JsonReadWrite.JsonSerializer.Instance.Deserialize<StoredExpressionMetaData>(convertToJson);
         var newStoredExpression = JsonReadWrite.JsonSerializer.Instance.Deserialize<StoredExpressionMetaData>(oldDefinition);
         // The Definition payload is accepted only when Name, TableRef, Description, DataType and
         // whitespace-collapsed pretty text all agree with the element's own fields.
         return existingStoredExpression.EnsureValuesMatch(newStoredExpression) ? newStoredExpression : null;
      }

      public static StoredExpressionMetaData ParseUpdatePatchToStoredExpression(this XElement definition, StoredExpressionMetaData oldStoredExpression)
      {
         if (oldStoredExpression == null)
            return null;

         // Name, TableRef and DataType come from the stored version, so a Definition that changes
         // any of them fails the match. Description and pretty text come from the patch's First
         // child when present and otherwise fall back to the stored values.
         var existingStoredExpression = new StoredExpressionMetaData
         {
            Name = oldStoredExpression.Name,
            TableRef = oldStoredExpression.TableRef,
            DataType = oldStoredExpression.DataType,
            Description = definition.Descendants(Description).FirstOrDefault()?.Descendants(First).FirstOrDefault()?.Value ?? oldStoredExpression.Description,
            ExpressionPrettyText = definition.Descendants(ExpressionPrettyText).FirstOrDefault()?.Descendants(First).FirstOrDefault()?.Value ?? oldStoredExpression.ExpressionPrettyText
         };

         var oldDefinition = definition.Descendants(Definition)
                                   .FirstOrDefault()
                                   ?.Descendants(First)
                                   .FirstOrDefault()
                                   ?.Value;

         var newStoredExpression = JsonReadWrite.JsonSerializer.Instance.Deserialize<StoredExpressionMetaData>(oldDefinition);

         return existingStoredExpression.EnsureValuesMatch(newStoredExpression) ? newStoredExpression : null;
      }

      public static bool EnsureValuesMatch(this StoredExpressionMetaData storedExpression, StoredExpressionMetaData otherStoredExpression)
      {
         // Collapses every run of whitespace to a single space without trimming, e.g. "a\n\t b"
         // becomes "a b", so pretty text that differs only in line breaks or indentation still
         // matches.
         string FormatWhitespace(string value) => value == null ? null : Regex.Replace(value, @"\s+", " ");

         if (storedExpression == null || otherStoredExpression == null)
            return false;

         if (storedExpression == otherStoredExpression)
            return true;

         // Both inputs are modified in place, so afterwards callers see an empty TableRef or
         // Description replaced by null.
         storedExpression.StandardizeData();
         otherStoredExpression.StandardizeData();

         return storedExpression.Name == otherStoredExpression.Name
                && storedExpression.TableRef == otherStoredExpression.TableRef
                && storedExpression.Description == otherStoredExpression.Description
                && storedExpression.DataType == otherStoredExpression.DataType
                && FormatWhitespace(storedExpression.ExpressionPrettyText) == FormatWhitespace(otherStoredExpression.ExpressionPrettyText);
      }
      
   }
}
