/*
 * Stamps the Frs_Aspect row of one vendor, id and version with who changed it and the current UTC
 * time, and returns whatever executing that single update returns.
 */
using System;

namespace DataLayer
{
    public static partial class AspectUtilty
    {
        public static int CloseAspect(IConnection connection, string loginId, string vendorId, string id, int version)
        {
            var builder = new Update("Frs_Aspect");

            builder.Connection = connection;

            var now = DateTime.UtcNow;
            // A null or empty login is recorded as Admin.
            builder.Values.Add("LastModBy", string.IsNullOrEmpty(loginId) ? "Admin" : loginId);
            builder.Values.Add("LastModDateTime", now);
            builder.Values.Add("UpdateDate", now);

            builder.AddWhere(r => r.tf["VendorId"] == vendorId);
            builder.AddWhere(r => r.tf["Id"] == id);
            builder.AddWhere(r => r.tf["Version"] == version);

            return builder.Execute();
        }
    }
}
