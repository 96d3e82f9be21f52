/*
 * Binding choice, with Default as value 0 and Builder as 1.
 */
namespace BrideRa.Integration.DynamicWebService
{
	public enum BindingType
	{
		Default,
		Builder
	}
}
