/*
 * Classifies fields by name suffix or by metadata and derives the names of the helper fields that
 * go with a complex field. A link, validated or currency field has component fields named by its
 * base name plus a suffix. The suffix checks recognize those components, ComplexFieldName strips a
 * suffix back to the base name, and ComponentFieldNames and the name builders work in the other
 * direction. Every suffix test goes through EndsWith, so matching ignores case.
 */
using System;
using System.Collections.Generic;
using MetaDataDefinition;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace DataLayer
{
	public static class FieldMetaDataExtensions
	{
		private const string LinkIdSuffix = "_RecID";
		private const string LinkCategorySuffix = "_Category";
		private const string ValidatedIdSuffix = "_Valid";

		public static bool IsLinkIdField(this IFieldMetaData field)
		{
			return EndsWith(field, LinkIdSuffix);
		}

		public static bool IsLinkCategoryField(this IFieldMetaData field)
		{
			return EndsWith(field, LinkCategorySuffix);
		}

		public static bool IsValidatedIdField(this IFieldMetaData field)
		{
			return EndsWith(field, ValidatedIdSuffix);
		}

		/// <summary>
		/// The two currency-code suffixes come from CurrencyController, and either one marks a
		/// component.
		/// </summary>
		public static bool IsCurrencyCodeField(this IFieldMetaData field)
		{
			return EndsWith(field, CurrencyController.CurrencyCodeFieldSuffix) || EndsWith(field, CurrencyController.CurrencyCodeValidationFieldSuffix);
		}

		public static bool IsComponentIdField(this IFieldMetaData field)
		{
			// A component is any field ending in one of the five suffixes, and null is never one,
			// because EndsWith returns false for it.
			return field.IsLinkIdField() || field.IsValidatedIdField();
		}

		public static bool IsComponentField(this IFieldMetaData field)
		{
			return field.IsComponentIdField() || field.IsLinkCategoryField() || field.IsCurrencyCodeField();
		}

		/// <summary>
		/// Unlike the suffix checks, these look at Link, FieldType and DataType, so they identify
		/// the complex field itself and not its components.
		/// </summary>
		public static bool IsLinkField(this IFieldMetaData field)
		{
			return field != null && (field.Link != null || field.FieldType == global::MetaDataDefinition.Revisions.R1.FieldType.Link);
		}

		public static bool IsValidatedField(this IFieldMetaData field)
		{
			return field != null && (field.FieldType == global::MetaDataDefinition.Revisions.R1.FieldType.ValidatedField || field.FieldType == global::MetaDataDefinition.Revisions.R1.FieldType.ValidatedDynamicLink);
		}

		public static bool IsCurrencyField(this IFieldMetaData field)
		{
			return field != null && (field.DataType == DBDataType.Currency || field.IsCurrencyCodeField());
		}

		/// <summary>
		/// Because IsComponentField is included, components count as complex too: Owner_RecID is
		/// complex even with no Link.
		/// </summary>
		public static bool IsComplexField(this IFieldMetaData field)
		{
			return field != null && (field.Link != null || field.IsValidatedField() || field.DataType == DBDataType.Currency || field.IsComponentField());
		}

		public static string ComplexFieldName(this IFieldMetaData field)
		{
			if (field == null)
				return null;

			// The first matching suffix wins, so the two currency suffixes are tried before the
			// others in this order. For example, Owner_RecID gives Owner, and a name with no
			// suffix comes back unchanged.
			foreach (var suffix in new[] { CurrencyController.CurrencyCodeValidationFieldSuffix, CurrencyController.CurrencyCodeFieldSuffix, LinkIdSuffix, LinkCategorySuffix, ValidatedIdSuffix })
			{
				if (EndsWith(field, suffix))
					return field.FieldName.Substring(0, field.FieldName.Length - suffix.Length);
			}
			return field.FieldName;
		}

		public static IEnumerable<string> ComponentFieldNames(this IFieldMetaData field)
		{
			var names = new List<string>();
			// Components and null get an empty list. A field can be a link and also a validated or
			// currency field, so each check below adds its names independently.
			if (field == null || field.IsComponentField())
				return names;

			if (field.Link != null)
			{
				names.Add(field.IdFieldName());
				// With no LinkCategoryFieldRef, the category name is the field name plus
				// _Category, e.g. Owner gives Owner_Category.
				names.Add(string.IsNullOrEmpty(field.Link.LinkCategoryFieldRef) ? field.FieldName + LinkCategorySuffix : field.Link.LinkCategoryFieldRef);
			}
			if (field.IsValidatedField())
				names.Add(field.ValidatedIdFieldName());
			if (field.DataType == DBDataType.Currency)
			{
				names.Add(field.GetCurrencyCodeFieldName());
				names.Add(field.GetCurrencyCodeValidFieldName());
			}
			return names;
		}

		public static string IdFieldName(this IFieldMetaData field)
		{
			if (field == null)
				return null;
			// An explicit LinkIdFieldRef wins. Otherwise the base name plus _RecID is used, so
			// both Owner and Owner_Category give Owner_RecID.
			if (field.Link != null && !string.IsNullOrEmpty(field.Link.LinkIdFieldRef))
				return field.Link.LinkIdFieldRef;
			return field.ComplexFieldName() + LinkIdSuffix;
		}

		public static string ValidatedIdFieldName(this IFieldMetaData field)
		{
			return field == null ? null : field.ComplexFieldName() + ValidatedIdSuffix;
		}

		public static string GetCurrencyCodeFieldName(this IFieldMetaData field)
		{
			return CurrencyController.GetCurrencyCodeFieldName(field);
		}

		public static string GetCurrencyCodeValidFieldName(this IFieldMetaData field)
		{
			return CurrencyController.GetCurrencyCodeValidFieldName(field);
		}

		private static bool EndsWith(IFieldMetaData field, string suffix)
		{
			// The name must be longer than the suffix, so a name that is only _RecID is not a
			// component. The comparison ignores case, so Owner_recid matches.
			return field?.FieldName != null && field.FieldName.Length > suffix.Length && field.FieldName.EndsWith(suffix, StringComparison.OrdinalIgnoreCase);
		}
	}
}
