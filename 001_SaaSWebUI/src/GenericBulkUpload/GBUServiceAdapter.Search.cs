/*
 * Resolves existing record ids for bulk-upload entries through the service controller's search.
 * The result maps each uniqueKeys entry key to the RecID of the first row that passes the checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SaaS.WebUI.MetaObject;

namespace SaaS.WebUI.GenericBulkUpload
{
	public sealed partial class GBUServiceAdapter
	{
		// One search per entry: all its key fields must match; case-sensitive keys are re-checked on the values found.
		private Dictionary<string, string> SearchByUniqueKeysInternal(string sessionKey, string tenantId, string targetObjectName, Dictionary<string, Dictionary<string, GBU.UniqueKeyContainer>> uniqueKeys)
		{
			var result = new Dictionary<string, string>();
			// A null dictionary gives an empty result.
			if (uniqueKeys == null)
			{
				return result;
			}

			foreach (var entry in uniqueKeys)
			{
				// Null keys and keys without a field name are dropped; an entry left with no keys
				// is absent from the result.
				var keys = entry.Value.Values.Where(k => k != null && !string.IsNullOrEmpty(k.FieldName)).ToList();
				if (keys.Count == 0)
				{
					continue;
				}

				// RecId is selected along with the key fields, so the match can be returned and
				// its values re-checked below.
				var fields = new List<ObjectQueryDefinition.FieldClass> { new ObjectQueryDefinition.FieldClass { Name = "RecId" } };
				fields.AddRange(keys.Select(k => new ObjectQueryDefinition.FieldClass { Name = k.FieldName }));
				var objectQueryDefinition = new ObjectQueryDefinition
				{
					Select = new ObjectQueryDefinition.SelectClass { Fields = fields },
					From = new ObjectQueryDefinition.FromClass { Object = targetObjectName },
					Where = keys.Select(k => new ObjectQueryDefinition.RuleClass { Join = "AND", Condition = "=", Field = k.FieldName, Value = k.Value }).ToList()
				};

				var found = ServiceController.Search(sessionKey, tenantId, objectQueryDefinition);
				foreach (var row in found)
				{
					var businessObject = row.FirstOrDefault();
					if (businessObject == null)
					{
						continue;
					}

					// All is true on an empty sequence, so with no case-sensitive keys the first
					// non-null row wins. Otherwise a stored "abc" fails against the key value
					// "ABC", and the next row is tried.
					var matches = keys.Where(k => k.CaseSensitive).All(k =>
					{
						var value = businessObject.FieldValues == null ? null : businessObject.FieldValues.FirstOrDefault(f => string.Equals(f.Name, k.FieldName, StringComparison.OrdinalIgnoreCase));
						return value != null && string.Equals(Convert.ToString(value.Value), k.Value, StringComparison.Ordinal);
					});
					if (matches)
					{
						result[entry.Key] = businessObject.RecID;
						break;
					}
				}
			}
			return result;
		}
	}
}
