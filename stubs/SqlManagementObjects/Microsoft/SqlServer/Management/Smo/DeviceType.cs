// Stands in for SQL Server Management Objects' DeviceType: the kind of a backup device.
namespace Microsoft.SqlServer.Management.Smo
{
	public enum DeviceType
	{
		File
	}
}
