/*
 * Carries the settings of a quick action that runs a program: its path, parameters, output field
 * and expressions, which are also kept as text.
 */
using System.Collections.Generic;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	public class RemoteScriptExecutionActionMetaData : QuickActionMetaData, IRemoteScriptExecutionActionMetaData
	{
		public string ProgramPath { get; set; }
		public string Parameters { get; set; }
		public string OutputField { get; set; }
		public List<ExpressionMetaData> Expressions { get; set; }
		public List<string> ExpressionsText { get; set; }

		/// <summary>
		/// Hands readers the same list, not a copy, so a null Expressions shows up as null here.
		/// </summary>
		IReadOnlyList<IExpressionMetaData> IRemoteScriptExecutionActionMetaData.Expressions => Expressions;
	}
}
