/*
 * Loads page-profile XML files into a dictionary of PageProfile objects keyed by profile Id. Each
 * file's own profiles are added first, and then its Include elements are followed recursively.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Xml.Linq;
using System.Web.Hosting;
using System.IO;

namespace SaaS.WebUI.layout
{
    public class PageProfileLoader : Dictionary<string, PageProfile>
    {
        public string DefaultProfile;

        public void Load(string fileName)
        {
            XDocument doc = XDocument.Load(fileName);
            if (doc.Root == null)
            {
                throw new Exception("Invalid XML in " + fileName);
            }
            // Only the first file that supplies DefaultProfile sets it, and a file's includes load
            // after it, so the outer file's value wins.
            if (string.IsNullOrEmpty(DefaultProfile) && doc.Root.Attribute("DefaultProfile") != null)
            {
                DefaultProfile = doc.Root.Attribute("DefaultProfile").Value;
            }
            foreach (var element in doc.Root.Elements("PageProfile"))
            {
                var profile = new PageProfile(element);
                // Add throws ArgumentException when the Id is already loaded, whether from this
                // file, an earlier one or an included one.
                Add(profile.Id, profile);
            }

            foreach (var includeEle in doc.Root.Elements("Include"))
            {
                string includeFileName = includeEle.Attribute("Profile").Value;
                includeFileName = HostingEnvironment.MapPath(includeFileName);
                // Include paths are app-relative, and include files that do not exist are skipped
                // without error.
                if (File.Exists(includeFileName))
                {
                    Load(includeFileName);
                }
            }
        }
    }
}
