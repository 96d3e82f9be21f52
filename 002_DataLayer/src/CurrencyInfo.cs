using System;

namespace DataLayer
{
    [Serializable]
    public class CurrencyInfo
    {
        public string RecId;

        public string CurrencyCode;

        public string CurrencySign;

        public string DisplayName;

        public string DecimalSymbol;

        public string GroupingSymbol;

        public CurrencyInfo(string recId, string currencyCode,
            string currencySign, string displayName) : this(recId, currencyCode, currencySign, displayName, string.Empty, string.Empty)
        {
        }

        public CurrencyInfo(string recId, string currencyCode,
            string currencySign, string displayName, string decimalSymbol, string groupingSymbol)
        {
            this.RecId = recId;
            this.CurrencyCode = currencyCode;
            this.CurrencySign = currencySign;
            this.DisplayName = displayName;
            this.DecimalSymbol = decimalSymbol;
            this.GroupingSymbol = groupingSymbol;
        }

        public CurrencyInfo()
        {
        }
    }
}
