// Stands in for SQL Server Management Objects' RecoveryModel: how much of its log a database keeps for recovery.
namespace Microsoft.SqlServer.Management.Smo
{
	public enum RecoveryModel
	{
		Simple, Full
	}
}
