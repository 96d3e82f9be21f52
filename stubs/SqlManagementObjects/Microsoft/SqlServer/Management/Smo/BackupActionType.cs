// Stands in for SQL Server Management Objects' BackupActionType: what a backup copies.
namespace Microsoft.SqlServer.Management.Smo
{
	public enum BackupActionType
	{
		Database
	}
}
