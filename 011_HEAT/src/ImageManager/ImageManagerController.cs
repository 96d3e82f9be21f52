/*
 * Reads and writes images by name, using web-app folders, a per-tenant Images folder under the
 * configured attachment path, and the Frs_def_images table. A file hit comes back as a path with
 * no bytes, a table hit as bytes with no path; content type is always derived from the name's
 * extension by MimeMapping. Lookup and save both cut the name down to its file-name part and share
 * GetTenantImagePath for the folder location.
 */
using System;
using System.IO;
using System.Web;
using System.Web.Hosting;
using DataLayer;
using SaaS.WebUI.Management;

namespace HEAT.ImageManager
{
    /// <summary>
    /// Finds uploaded images: the skin's images, then the common uploaded images, then the tenant's image folder, then the tenant's image table.
    /// </summary>
    public static class ImageManagerController
    {
        private const string ImagesTable = "Frs_def_images";
        private const string NameField = "Name";
        private const string DataField = "ImageData";
        private const string LastModField = "LastModDateTime";

        public static ImageInfo GetImageByName(string name, string skinId, ISessionContext sessionContext)
        {
            // A null or empty name returns null without searching.
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            // Drops any directory part, e.g. "a/b/logo.png" becomes "logo.png", so only the bare
            // file name is joined onto each folder below.
            name = Path.GetFileName(name);

            foreach (var virtualPath in new[] { $"~/skins/{skinId}/images/{name}", $"~/images/uploaded/common/{name}" })
            {
                string path = HostingEnvironment.MapPath(virtualPath);
                // A null or empty mapped path or a missing file moves on to the next location; the
                // first existing file wins.
                if (!string.IsNullOrEmpty(path) && File.Exists(path))
                {
                    return FromFile(name, path);
                }
            }

            string tenantPath = GetTenantImagePath(name, sessionContext);
            if (tenantPath != null && File.Exists(tenantPath))
            {
                return FromFile(name, tenantPath);
            }

            using (var connection = new Connection(sessionContext))
            using (var query = new global::DataLayer.Query() { Connection = connection })
            {
                query.AddTable(ImagesTable);
                query.AddFields(NameField, DataField, LastModField);
                query.AddWhere(r => r.tf[NameField] == name);
                // Only the first matching row is used; a non-byte[] value leaves Buffer null and a
                // null LastModDateTime becomes the current UTC time.
                foreach (Record r in query)
                {
                    return new ImageInfo
                    {
                        Name = name,
                        Buffer = r.tf[DataField].GetValue() as byte[],
                        ContentType = MimeMapping.GetMimeMapping(name),
                        LastMod = r.tf[LastModField].FetchDateTime() ?? DateTime.UtcNow
                    };
                }
            }
            return null;
        }

        public static void SaveImage(string name, byte[] data, ISessionContext sessionContext, bool useDatabase)
        {
            if (string.IsNullOrEmpty(name)) throw new ArgumentNullException(nameof(name));
            if (data == null || data.Length == 0) throw new ArgumentException(S._S("Uploaded File is empty"), nameof(data));
            name = Path.GetFileName(name);

            if (!useDatabase)
            {
                // With no attachment path configured this path is null and
                // Directory.CreateDirectory throws ArgumentNullException before anything is
                // written.
                string path = GetTenantImagePath(name, sessionContext);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllBytes(path, data);
                return;
            }

            using (var connection = new Connection(sessionContext))
            {
                // Deleting rows with this name before inserting leaves a single row for it after
                // the save.
                using (var delete = new Delete(ImagesTable) { Connection = connection })
                {
                    delete.AddWhere(r => r.tf[NameField] == name);
                    delete.Execute();
                }
                using (var insert = new Insert(ImagesTable) { Connection = connection })
                {
                    insert.SetValue("RecId", ODB.NewGuid(sessionContext.ApplicationID()));
                    insert.SetValue(NameField, name);
                    insert.SetValue(DataField, data);
                    insert.SetValue(LastModField, DateTime.UtcNow);
                    insert.Execute();
                }
            }
        }

        /// <summary>
        /// Combines AttachmentPath, "Images" and the name; returns null when the tenant
        /// configuration or its AttachmentPath is missing or empty.
        /// </summary>
        private static string GetTenantImagePath(string name, ISessionContext sessionContext)
        {
            string attachmentPath = ManagementInstance.GetConfiguration(sessionContext.ApplicationID())?.AttachmentPath;
            return string.IsNullOrEmpty(attachmentPath) ? null : Path.Combine(attachmentPath, "Images", name);
        }

        /// <summary>
        /// Buffer stays null here, so callers read the bytes from FilePath.
        /// </summary>
        private static ImageInfo FromFile(string name, string path)
        {
            return new ImageInfo
            {
                Name = name,
                FilePath = path,
                ContentType = MimeMapping.GetMimeMapping(name),
                LastMod = File.GetLastWriteTimeUtc(path)
            };
        }
    }
}
