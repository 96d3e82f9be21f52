/*
 * Limits the inherited data read to validation-only tables. GetAll collects the TableRefs of
 * tables flagged PureValidationObject, minus change-log exclusions, adds the DataOnly flag, and
 * passes that set to SetDataFlags before the base GetAll runs.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

using SaaS.Shared.Extensions;

using ReadOnly = MetaDataDefinition.Revisions.R1.ReadOnly;


namespace SaaS.WebUI.MetadataServices
{
	public class ValidationDataAccess : DataAccess
	{
		public ValidationDataAccess(DataLayer.ISessionContext sessionContext) : base(sessionContext)
		{}

		public override IEnumerable<Shared.Option<XElement>> GetAll()
		{
			var id =
				DataLayer.Meta.Readonly.GetAll<ReadOnly.ITableMetaData>(_sessionContext)
				.Where(r => r.PureValidationObject && !ChangeLogHelper.ExcludeChangeLogObjects.Contains(r.TableRef))
				.Select(r => r.TableRef)
				;

			var cov = new HashSet<string>() { "DataOnly" };

			cov.UnionWith(id);

			SetDataFlags(cov);

			return base.GetAll();
		}
	}
}
