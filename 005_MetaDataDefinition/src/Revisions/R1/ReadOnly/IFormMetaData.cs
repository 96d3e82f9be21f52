/*
 * Read-only form definition: controls keyed by string, layout cells, style expressions for default
 * labels, controls and the form, ownership and mobile flags, perspective, permissions and revision
 * stamp. Name, TableRef and LastModified repeat members of IFormMetaDataBreif, and a class with
 * one public property of each name satisfies both.
 */
using System;
using System.Collections.Generic;
using MetaDataDefinition.Attributes;

namespace MetaDataDefinition.Revisions.R1.ReadOnly
{
	[MetaDataInterface]
	public interface IFormMetaData : IFormMetaDataBreif, IReadOnlyMetaData
	{
		string Id { get; }
		string Name { get; }
		string TableRef { get; }
		string DisplayName { get; }
		string Description { get; }
		IReadOnlyDictionary<string, IFormControlMetaData> Controls { get; }
		IReadOnlyList<IFormCellMetaData> Cells { get; }
		IExpressionMetaData DefaultControlLabelStyleExpression { get; }
		IExpressionMetaData DefaultControlStyleExpression { get; }
		IExpressionMetaData FormStyleExpression { get; }
		bool AuditObjectViews { get; }
		bool IsBradalinOwned { get; }
		bool IsFrsOwned { get; }
		bool IsMobile { get; }
		bool IsOutOfTheBox { get; }
		bool IsCommonlyUsed { get; }
		bool NativeToStandardAnyObject { get; }
		string Perspective { get; }
		Permissions? Permissions { get; }
		int Revision { get; }
		DateTime LastModified { get; }
		string ModifiedBy { get; }
	}
}
