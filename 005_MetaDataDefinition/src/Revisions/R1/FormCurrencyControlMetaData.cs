/*
 * Data control that adds the currencyDropdown and currencyDropdownReadOnly flags.
 */
namespace MetaDataDefinition.Revisions.R1
{
	public class FormCurrencyControlMetaData : FormDataControlMetaData
	{
		public bool currencyDropdown { get; set; }
		public bool currencyDropdownReadOnly { get; set; }
	}
}
