/*
 * Finds the folder of WSDL files from the ScriptWSDLFolder app setting, or uses ~/App_Data/WSDL
 * when that setting is missing or empty, and maps a path starting with ~ to a physical one.
 */
using System.Configuration;
using System.IO;
using System.Web.Hosting;

namespace ScriptActionInterpreter
{
    public static class ScriptHostHelper
    {
        public const string WsdlFolderSetting = "ScriptWSDLFolder";
        public const string DefaultWsdlFolder = "~/App_Data/WSDL";

        public static string GetWSDLFolder()
        {
            string folder = ConfigurationManager.AppSettings[WsdlFolderSetting];
            if (string.IsNullOrEmpty(folder))
            {
                folder = DefaultWsdlFolder;
            }

            if (folder.StartsWith("~"))
            {
                // When MapPath gives null, the leading ~ and slashes are stripped, slashes become
                // directory separators, and the rest is joined to the application root.
                folder = HostingEnvironment.MapPath(folder) ?? Path.Combine(HostingEnvironment.ApplicationPhysicalPath ?? string.Empty, folder.TrimStart('~', '/').Replace('/', Path.DirectorySeparatorChar));
            }

            return folder;
        }
    }
}
