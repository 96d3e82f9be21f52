// Stands in for SQL Server Management Objects' BackupTruncateLogType: what a backup does with the transaction log.
namespace Microsoft.SqlServer.Management.Smo
{
	public enum BackupTruncateLogType
	{
		NoTruncate
	}
}
