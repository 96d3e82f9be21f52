/*
 * Lists the views of one layout as tree nodes. CreateQuery makes a LayoutViewQuery, AddWhere
 * stores the parent node's id from the other resolver as LayoutName, and GetRecords then loads
 * that layout's metadata and yields one property resolver per view.
 */
using DataLayer;
using HEAT.WebUI.MVC.DirectControllers;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using SaaS.WebUI.ClientData.Tree;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;

namespace SaaS.WebUI.MVC.DirectControllers
{
	internal class LayoutViewTreeQuery : BaseTreeQuery
	{
		public LayoutViewTreeQuery(ITreeNode treeNode) : base(treeNode)
		{
		}

		protected override DataQuery CreateQuery(ITreeContainer container, ISessionContext sessionContext)
		{
			return new LayoutViewQuery(sessionContext);
		}

		protected override void AddWhere(DataQuery query, IExpressionMetaData whereExpr, IFieldResolver otherWhereResolver, ISessionContext sessionContext)
		{
			var parentIdProperty = ((ITreeRelationshipContainer)nodeMeta).ParentIdProperty;

			// The parent id is used as the layout name; a non-string value makes this cast throw.
			var layoutId = (string)otherWhereResolver.GetValue(parentIdProperty);

			((LayoutViewQuery)query).LayoutName = layoutId;
		}

		private class LayoutViewQuery : DataQuery
		{
			public string LayoutName;
			private ISessionContext sessionContext;

			public LayoutViewQuery(ISessionContext sessionContext)
			{
				this.sessionContext = sessionContext;
			}

			public override FieldMapping AddIdField()
			{
				// Each ID joins the other object's id and the view Name with an underscore: id L1
				// with Name Grid gives L1_Grid.
				return new FieldMapping()
				{
					Expression = TreeSampleController.ParseExpression("$([OtherObject]id + '_' + Name)", sessionContext),
					FieldProperty = TreeNodeFieldProperty.ID
				};
			}

			public override void AddField(string fieldName)
			{
				//We technically CAN  look at other fields than the ID field, because we always return properties from the view, but we don't use it so not a problem.
			}

			public override IEnumerable<IFieldResolver> GetRecords(ISessionContext sessionContext)
			{
				var layout = DataLayer.Meta.Readonly.Get<ILayoutMetaData>(LayoutName, sessionContext);

				// An unknown or unset layout name gives no nodes rather than an error.
				if (layout == null)
					return Enumerable.Empty<IFieldResolver>();

				// Each view resolver gets every public IViewMetaData property, so it can answer
				// any view field.
				var props = typeof(IViewMetaData).GetProperties();

				//Return all views on the layout as tree nodes
				return layout.Views.Select(v => MetadataDataQuery<ILayoutMetaData>.GetPropResolver(v, props));
			}
		}
	}
}
