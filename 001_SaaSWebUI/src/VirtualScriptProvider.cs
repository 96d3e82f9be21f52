/*
 * Script counterpart of the stylesheet provider: it reads its own VirtualScriptProvider section
 * and cache folder and maps paths under its prefix to the same CacheVirtualFile type, delegating
 * every other path to the previous provider. FileExists, GetFile and GetCacheDependency all route
 * through one prefix test, so changing that test changes all three together.
 */
using System;
using System.Collections;
using System.Configuration;
using System.IO;
using System.Security.Permissions;
using System.Web;
using System.Web.Caching;
using System.Web.Hosting;
using System.Web.UI;
using HEAT.WebUI.Cache;
using ScriptBuilder;

namespace SaaS.WebUI
{
    /// <summary>
    /// Virtual provider for caching scripts
    /// </summary>
    [AspNetHostingPermission(SecurityAction.Demand, Level = AspNetHostingPermissionLevel.Medium)]
    [AspNetHostingPermission(SecurityAction.InheritanceDemand, Level = AspNetHostingPermissionLevel.High)]
    public class VirtualScriptProvider: VirtualPathProvider
    {
        private readonly VirtualScriptConfiguration _configuration;
        private CacheFolder _folder;

        public VirtualScriptProvider()
        {
            _configuration = (VirtualScriptConfiguration)ConfigurationManager.GetSection("VirtualScriptProvider");
            Initialize();
        }

        protected sealed override void Initialize()
        {
            // Called from the constructor so that the folder is set before any path is resolved.
            _folder = Global.CacheController[_configuration.CacheFolder];
        }

        #region VirtualPathProvider implementation

        public override bool FileExists(string virtualPath)
        {
            var file = GetFileInternal(virtualPath);
            // A matching path never falls back, so a script absent from the cache folder reports
            // false even if the previous provider has it.
            return (file == null) ? Previous.FileExists(virtualPath) : file.Exists;
        }

        public override VirtualFile GetFile(string virtualPath)
        {
            return GetFileInternal(virtualPath) ?? Previous.GetFile(virtualPath);
        }

        public override CacheDependency GetCacheDependency(
            string virtualPath, 
            IEnumerable virtualPathDependencies,
            DateTime utcStart)
        {
            var file = GetFileInternal(virtualPath);

            return file == null 
                ? Previous.GetCacheDependency(virtualPath, virtualPathDependencies, utcStart)
                : new CacheDependency(file.GetFilePath());
        }

        #endregion

        #region Private methods

        private CacheVirtualFile GetFileInternal(string virtualPath)
        {
            // Check whether virtual path matches our "magic" configured path-prefix ..
            var appRelativeVirtualPath = VirtualPathUtility.ToAppRelative(virtualPath);
            if (!appRelativeVirtualPath.StartsWith(_configuration.PathPrefix, StringComparison.InvariantCultureIgnoreCase)) {
                return null;
            }

            // The prefix is cut off and forward slashes become the platform separator, giving a
            // name relative to the cache folder.
            return new CacheVirtualFile(
                virtualPath, 
                appRelativeVirtualPath.Substring(_configuration.PathPrefix.Length).Replace('/', Path.DirectorySeparatorChar),
                _folder);
        }

        #endregion
    }
}
