/*
 * Extension methods that fill and read typed records. SetPrice and SetCost resolve a currency id
 * through CurrencyController and store it with the amount. GetMappedValues uses reflection to
 * flatten a record's link, validation and currency properties into a name/value dictionary,
 * optionally swapping record ids through an id map. LinkObjects reads the record's link properties
 * and adds a relationship to an ObjectTransaction for each one that holds a RecID.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer.Mapping;
using System.Reflection;
using SaaS.Shared.ObjectModel;
using SaaS.Shared.ObjectModel.Extensions;
using SaaS.Shared.Localization;
using BitTransactionLib;

namespace DataLayer.Financial
{
    public static class Extensions
    {

        public static void SetPrice(this TransactionRecord record, decimal value, string currencyId, ISessionContext context)
        {
            // The currency is looked up before either member is assigned, so a failing lookup
            // leaves Price unchanged.
            var c = CurrencyController.GetCurrencyInfo(currencyId, context, null);
            record.Price.Value = value;
            record.Price.Currency = c;
        }

        public static void SetCost(this TransactionRecord record, decimal value, string currencyId, ISessionContext context)
        {
            // Same order as SetPrice: if the lookup fails, Cost is left unchanged.
            var c = CurrencyController.GetCurrencyInfo(currencyId, context, null);
            record.Cost.Value = value;
            record.Cost.Currency = c;
        }


        /// <summary>
        /// Uses Dictionary.Add, so a key already in values, or produced twice, throws
        /// ArgumentException.
        /// </summary>
        public static void GetMappedValues(this BusinessObjectRecord record, Dictionary<string, object> values, Dictionary<string, string> idMap = null)
        {
            var fields = record.GetType().GetProperties();
            foreach (var p in fields)
            {
                var value = p.GetValue(record);
                if (value == null)
                    continue;
                var field = p.GetAttribute<ObjectFieldMapAttribute>();
                var linkField = p.GetAttribute<ObjectLinkMapAttribute>();
                // Links bound to a fixed object are skipped; only a wildcard "*" or a null
                // ObjectRef gets through.
                if (linkField != null && linkField.ObjectRef != "*" && linkField.ObjectRef != null)
                    continue;
                var fieldName = linkField == null ? p.Name : linkField.FieldName;
                // An ObjectFieldMapAttribute name wins over the link name, which wins over the
                // property name.
                fieldName = field == null ? fieldName : field.FieldName;
                // Property types not matched here add nothing.
                switch (p.PropertyType.Name)
                {
                    case "LinkField":
                        var lf = (LinkField)value;
                        // This continue moves to the next property, so a tagged link adds no keys.
                        if (lf.Tag != "")
                            continue;
                        // With idMap {"A1": "B7"} and RecID "A1", the key gets "B7"; an unmapped
                        // or null RecID is stored as is.
                        values.Add(fieldName + "_RecID", idMap != null && lf.RecID != null && idMap.ContainsKey(lf.RecID) ? idMap[lf.RecID] : lf.RecID);
                        // Trailing '#' characters are removed first, so "Sales#Order#" becomes
                        // "Sales.Order".
                        values.Add(fieldName + "_Category", lf.Category.TrimEnd('#').Replace('#', '.'));
                        continue;
                    case "ValidationField":
                        var vf = (ValidationField)value;
                        values.Add(fieldName ?? "", vf.Value);
                        values.Add(fieldName + "_Valid", (idMap != null && vf.Valid != null && idMap.ContainsKey(vf.Valid)) ? idMap[vf.Valid] : vf.Valid);
                        break;
                    case "CurrencyField":
                        var cf = (CurrencyField)value;
                        values.Add(fieldName, cf.Value);
                        values.Add(fieldName + "_Currency", cf.Currency.CurrencyCode);
                        values.Add(fieldName + "_CurrencyValid", cf.Currency.RecId);
                        break;
                }
            }
        }

        public static void LinkObjects(this BusinessObjectRecord record, ObjectTransaction tr)
        {
            var type = record.GetType();
            var recAttr = type.GetAttribute<BusinessObjectAttribute>(false);
            if (recAttr == null)
                throw new NotSupportedException(S._S("Business object record must have BusinessObjectAttribute Defined!"));
            // Only properties typed exactly LinkField with exactly one ObjectLinkMapAttribute,
            // inherited ones included, are linked.
            foreach (var t2 in type.GetProperties().Select(k => new { k, attr = k.GetCustomAttributes(typeof(ObjectLinkMapAttribute), true) }).Where(a => a.attr.Length == 1 && a.k.PropertyType == typeof(LinkField)).Select(a => new { Property = a.k, Attribute = a.attr.First() as ObjectLinkMapAttribute }))
            {
                var lf = (LinkField)t2.Property.GetValue(record);
                if (lf == null || lf.RecID == null)
                    continue;
                var la = t2.Attribute;
                // With the wildcard, the target object and tag come from the link value; otherwise
                // they come from the attribute.
                var refObj = la.ObjectRef == "*" ? lf.Category : la.ObjectRef;
                if (String.IsNullOrWhiteSpace(refObj))
                    throw new NotSupportedException(S._S("Invalid Object reference for link field '{0}.{1}'", type.Name, t2.Property.Name));
                var tag = la.ObjectRef == "*" ? lf.Tag : la.Tag;
                if (String.IsNullOrWhiteSpace(tag))
                    throw new NotSupportedException(S._S("Invalid Relationship tag for link field '{0}.{1}'", type.Name, t2.Property.Name));
                // The exception is thrown partway through the loop, so links added for earlier
                // properties stay in tr.
                if (la.Rel2)
                    throw new NotSupportedException(S._S("Rel2 relationship {0} is not supported!", tag));
                tr.AddLink(true, recAttr.ObjectRef, record.RecId, refObj, lf.RecID, tag);
            }
        }
    }
}
