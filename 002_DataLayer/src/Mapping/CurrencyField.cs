/*
 * A composite amount-plus-currency field stored in three columns: name, name_Currency and
 * name_CurrencyValid. The constructors resolve the currency code through CurrencyController,
 * falling back to the default currency. The static GetFields order lets BusinessObject read ov[0]
 * as the amount and ov[1] as the code.
 */
using System;
using System.Collections.Generic;

namespace DataLayer.Mapping
{
    using SharedUtil;

    [Serializable]
    public class CurrencyField:Field
	{
		public decimal Value { get; set; }

		public CurrencyInfo Currency{ get; set; }

		public CurrencyField() {}

		public CurrencyField(decimal value, String currencyCode,ISessionContext context) {
			Value = value;
            // An unknown or null code resolves to the session's default currency.
            Currency = CurrencyController.GetCurrencyInfo(currencyCode, context) ?? CurrencyController.GetDefaultCurrencyInfo(context);
		}

		public static CurrencyField Read(TableRecord tr, string fieldName, ISessionContext context) {
			// A null amount becomes 0.
			return new CurrencyField (tr [fieldName].FetchDecimal().GetValueOrDefault(),tr [fieldName + "_Currency"].FetchString(),context);
		}

		public static CurrencyField Read(Record tr, string tableKey,string fieldName, ISessionContext context) {
			return new CurrencyField (tr.of[tableKey,fieldName].FetchDecimal().GetValueOrDefault(),tr.of[tableKey,fieldName +"_Currency"].FetchString(),context);
		}

		public override void Read(TableRecord tr) {}

		/// <summary>
		/// Writes the amount, currency code and currency RecId, so Currency must be set.
		/// </summary>
		public override void AddFields(Dictionary<string, object> res, string defaultName) {
			string name = GetFieldName (GetType(), defaultName);
			res.Add (name, Value);
			res.Add (name + "_Currency", Currency.CurrencyCode);
            res.Add(name + "_CurrencyValid", Currency.RecId);
		}

		public static void AddFields(ObjectQuery q, string tableKey, string defaultName) {
			q.AddFields (tableKey, GetFields(typeof(CurrencyField), defaultName));
		}
        public static IEnumerable<string> GetFields(Type type, string defaultName) {
            string name = GetFieldName(type, defaultName);
            return new List<string>() { name, name + "_Currency", name + "_CurrencyValid" };
        }

        /// <summary>
        /// When Currency is unset it assigns the default currency to this instance before
        /// converting.
        /// </summary>
        public MetaDataDefinition.Revisions.R1. Currency ToMetadaCurrency(ISessionContext sessionContext)
        {
            if (this.Currency == null)
            {
                Currency = CurrencyController.GetDefaultCurrencyInfo(sessionContext);
            }

            return new MetaDataDefinition.Revisions.R1.Currency (this.Value, this.Currency.CurrencyCode);
        }
	}
}
