/*
 * Quick action contract naming a program path, a parameters string, an output field and a list of
 * expressions.
 */
using System.Collections.Generic;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	public interface IRemoteScriptExecutionActionMetaData : IQuickActionMetaData
	{
		IReadOnlyList<IExpressionMetaData> Expressions { get; }
		string ProgramPath { get; }
		string Parameters { get; }
		string OutputField { get; }
	}
}
