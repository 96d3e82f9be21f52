/*
 * Converts and normalizes field values against field and table metadata. Single values pass
 * through TryConvertFieldValue, ApplyFieldValueTransformation and SanitizeHtml, and each leaves
 * the value alone when the metadata is missing. Whole forms or save responses go through the two
 * TryConvertFormFieldValues overloads, which share ConvertValues and rewrite the value
 * dictionaries in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer.Html;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace DataLayer
{
	public static class FieldDataConversions
	{
		/// <summary>
		/// With no metadata, the value counts as valid and is returned as is. On failure, value
		/// stays untouched and error carries the converter's message or, if that is empty, a
		/// formatted default naming the value and field.
		/// </summary>
		public static bool TryConvertFieldValue(ObjectTransaction transaction, ObjectTransaction.ObjectOp op, ref object value, IFieldMetaData fieldMeta, out string error)
		{
			error = null;
			if (fieldMeta == null)
			{
				return true;
			}

			// A null transaction gives a null context, which is then passed to the converter.
			var context = transaction?.SessionContext;
			var (ok, message) = DBDataTypeConversion.TryConvertValueToType(fieldMeta.DataType, value, out var result, null, context);
			if (!ok)
			{
				error = string.IsNullOrEmpty(message)
					? S._S("Value '{0}' is not valid for field '{1}'.", Convert.ToString(value), fieldMeta.FieldName)
					: message;
				return false;
			}

			value = result;
			return true;
		}

		public static object ApplyFieldValueTransformation(ObjectTransaction transaction, ObjectTransaction.ObjectOp op, object value, IFieldMetaData fieldMeta)
		{
			// Only a string value of a string-typed field goes through HalfNormalizeCRLF, and
			// every other value comes back as it was.
			if (fieldMeta != null && value is string text && DBDataTypeConversion.IsStringType(fieldMeta.DataType))
			{
				return DBDataTypeConversion.HalfNormalizeCRLF(text);
			}

			return value;
		}

		public static void SanitizeHtml(IFieldMetaData fieldMeta, ref object value, ISessionContext sessionContext, IList<string> textFields, string designerName)
		{
			// Non-string values, non-string fields and missing metadata are left untouched.
			if (fieldMeta == null || !(value is string text) || !DBDataTypeConversion.IsStringType(fieldMeta.DataType))
			{
				return;
			}

			// Fields named in textFields, matched case-insensitively, keep their text as given and
			// are not run through SanitizeHtmlIfAny.
			if (textFields != null && textFields.Contains(fieldMeta.FieldName, StringComparer.OrdinalIgnoreCase))
			{
				return;
			}

			value = HtmlHelper.SanitizeHtmlIfAny(text);
		}

		/// <summary>
		/// A null model, null Objects or null table metadata returns true without converting
		/// anything.
		/// </summary>
		public static bool TryConvertFormFieldValues(IFormMetaData formMeta, ITableMetaData tableMeta, ISessionContext sessionContext, ref DataModel dataModel)
		{
			if (dataModel?.Objects == null || tableMeta == null)
			{
				return true;
			}

			var allConverted = true;
			foreach (var dataObject in dataModel.Objects.Values)
			{
				// Only objects whose TableRef equals the table's, ignoring case, are converted,
				// and objects with null Values are skipped.
				if (dataObject?.Values == null || !string.Equals(dataObject.TableRef, tableMeta.TableRef, StringComparison.OrdinalIgnoreCase))
				{
					continue;
				}

				// Using &= keeps the loop going after a failure, so every matching object is still
				// converted, and the result is false if any field of any object failed.
				allConverted &= ConvertValues(dataObject.Values, tableMeta, sessionContext);
			}

			return allConverted;
		}

		/// <summary>
		/// Only the main object's values, looked up by mainId, are converted. A missing mainId, a
		/// missing entry or a null entry counts as success.
		/// </summary>
		public static bool TryConvertFormFieldValues(IFormMetaData formMeta, ITableMetaData tableMeta, ISessionContext sessionContext, ref SaveAndActionResponse response)
		{
			if (response?.newObjectValues == null || tableMeta == null || string.IsNullOrEmpty(response.mainId))
			{
				return true;
			}

			if (!response.newObjectValues.TryGetValue(response.mainId, out var values) || values == null)
			{
				return true;
			}

			return ConvertValues(values, tableMeta, sessionContext);
		}

		/// <summary>
		/// Fields absent from the table metadata are skipped and count as success. A field that
		/// fails keeps its original value while the remaining fields are still converted.
		/// </summary>
		private static bool ConvertValues(IDictionary<string, object> values, ITableMetaData tableMeta, ISessionContext sessionContext)
		{
			var allConverted = true;
			// Looping over a copy of the keys lets the body assign converted values back into the
			// dictionary while it enumerates.
			foreach (var fieldName in values.Keys.ToList())
			{
				if (!tableMeta.Fields.TryGetValue(fieldName, out var fieldMeta))
				{
					continue;
				}

				var (ok, _) = DBDataTypeConversion.TryConvertValueToType(fieldMeta.DataType, values[fieldName], out var result, null, sessionContext);
				if (ok)
				{
					values[fieldName] = result;
				}
				else
				{
					allConverted = false;
				}
			}

			return allConverted;
		}
	}
}
