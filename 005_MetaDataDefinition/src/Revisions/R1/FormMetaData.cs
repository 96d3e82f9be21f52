/*
 * Describes a form: its table reference, controls keyed by name, layout cells, default and
 * form-level style expressions, ownership flags, permissions and revision data. Id is another name
 * for Name, so the two always hold the same value.
 */
using System;
using System.Collections.Generic;
using MetaDataDefinition.Attributes;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	[MetaDataType("Frs_def_forms", "Name")]
	public class FormMetaData : IMetaData, IFormMetaData, IPermission, IWorkspaceMetaData
	{
		/// <summary>
		/// Setting Id sets Name and reading Id returns Name; Name is the member that carries the Id
		/// attribute.
		/// </summary>
		public string Id
		{
			get { return Name; }
			set { Name = value; }
		}
		[Id, DBField(DataType = DBDataType.NVarChar)]
		public string Name { get; set; }
		[DBField(DataType = DBDataType.NVarChar)]
		public string TableRef { get; set; }
		public string DisplayName { get; set; }
		public string Description { get; set; }
		public Dictionary<string, FormControlMetaData> Controls { get; set; }
		public List<FormCellMetaData> Cells { get; set; }
		public ExpressionMetaData DefaultControlLabelStyleExpression { get; set; }
		public ExpressionMetaData DefaultControlStyleExpression { get; set; }
		public ExpressionMetaData FormStyleExpression { get; set; }
		public bool AuditObjectViews { get; set; }
		public bool IsBradalinOwned { get; set; }
		public bool IsFrsOwned { get; set; }
		public bool IsMobile { get; set; }
		public bool IsOutOfTheBox { get; set; }
		public bool IsCommonlyUsed { get; set; }
		public bool NativeToStandardAnyObject { get; set; }
		public string Perspective { get; set; }
		public Permissions? Permissions { get; set; }
		public int Revision { get; set; }
		public DateTime LastModified { get; set; }
		public string ModifiedBy { get; set; }
		public int TenantMetaRevision { get; set; }

		/// <summary>
		/// Calls ReadOnlyViews.Dictionary on every access to present Controls with
		/// IFormControlMetaData values.
		/// </summary>
		IReadOnlyDictionary<string, IFormControlMetaData> IFormMetaData.Controls => ReadOnlyViews.Dictionary<string, FormControlMetaData, IFormControlMetaData>(Controls);
		/// <summary>
		/// Returns the Cells list itself, not a copy.
		/// </summary>
		IReadOnlyList<IFormCellMetaData> IFormMetaData.Cells => Cells;
		IExpressionMetaData IFormMetaData.DefaultControlLabelStyleExpression => DefaultControlLabelStyleExpression;
		IExpressionMetaData IFormMetaData.DefaultControlStyleExpression => DefaultControlStyleExpression;
		IExpressionMetaData IFormMetaData.FormStyleExpression => FormStyleExpression;

		/// <summary>
		/// Shallow copy: the clone shares Controls, Cells and the expressions with the original, so
		/// changing a control through one changes it for both.
		/// </summary>
		public object Clone()
		{
			return MemberwiseClone();
		}
	}
}
