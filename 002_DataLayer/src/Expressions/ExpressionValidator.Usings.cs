using MetaDataRules;
using Localization;
using SaaS.Shared.Collections.Extensions;
using SaaS.Shared.String;
using SharedLocalization;

namespace DataLayer.Expressions
{
	public partial class ExpressionValidator
	{
	}
}
