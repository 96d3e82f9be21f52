/*
 * Serves stylesheets from a cache folder through ASP.NET's virtual path pipeline. Each request
 * path is first made app-relative. If it starts with the configured prefix, the remainder becomes
 * a file name inside the cache folder, and a CacheVirtualFile answers for existence, content and
 * cache dependency. Otherwise the call falls through to the previous provider in the chain.
 */
using System;
using System.Collections;
using System.Configuration;
using System.IO;
using System.Security.Permissions;
using System.Web;
using System.Web.Caching;
using System.Web.Hosting;
using HEAT.WebUI.Cache;
using ScriptBuilder;

namespace SaaS.WebUI
{
    /// <summary>
    /// Virtual provider for caching stylesheets
    /// </summary>
    [AspNetHostingPermission(SecurityAction.Demand, Level = AspNetHostingPermissionLevel.Medium)]
    [AspNetHostingPermission(SecurityAction.InheritanceDemand, Level = AspNetHostingPermissionLevel.High)]
    public class VirtualCssProvider: VirtualPathProvider
    {
        private readonly VirtualCssConfiguration _configuration;
        private CacheFolder _folder;

        public VirtualCssProvider()
        {
            _configuration = (VirtualCssConfiguration)ConfigurationManager.GetSection("VirtualCssProvider");
            Initialize();
        }

        protected sealed override void Initialize()
        {
            // Looks up the cache folder by its configured name; it runs from the constructor,
            // which is why the section is read first.
            _folder = Global.CacheController[_configuration.CacheFolder];
        }

        #region VirtualPathProvider implementation

        public override bool FileExists(string virtualPath)
        {
            var file = GetFileInternal(virtualPath);
            // Once the prefix matches, the cache folder's answer is final and the previous
            // provider is never asked.
            return (file == null) ? Previous.FileExists(virtualPath) : file.Exists;
        }

        public override VirtualFile GetFile(string virtualPath)
        {
            // A matching path always returns a CacheVirtualFile, even when the cache folder lacks
            // the file.
            return GetFileInternal(virtualPath) ?? Previous.GetFile(virtualPath);
        }

        public override CacheDependency GetCacheDependency(
            string virtualPath, 
            IEnumerable virtualPathDependencies,
            DateTime utcStart)
        {
            var file = GetFileInternal(virtualPath);

            // The dependency is on the physical cache file, so ASP.NET invalidates anything built
            // from it when that file changes.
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

            // Example: with the prefix ~/Css/ in an application at /app, the path
            // /app/Css/theme/a.css becomes ~/Css/theme/a.css, which yields the name theme\a.css on
            // Windows.
            return new CacheVirtualFile(
                virtualPath, 
                appRelativeVirtualPath.Substring(_configuration.PathPrefix.Length).Replace('/', Path.DirectorySeparatorChar),
                _folder);
        }

        #endregion
    }

    public class CacheVirtualFile: VirtualFile
    {
        private readonly CacheFolder _folder;
        private readonly string _name;
        private readonly string _virtualPath;

        /// <summary>
        /// Checked against the cache folder on every access; the result is not kept.
        /// </summary>
        public bool Exists
        {
            get { return _folder.FileExists(_name); }
        }

        public CacheVirtualFile(string virtualPath, string name, CacheFolder folder)
            : base(virtualPath)
        {
            _folder = folder;
            _name = name;
            _virtualPath = virtualPath;
        }

        public override Stream Open()
        {
            return _folder.GetFile(_name);
        }

        public string GetFilePath()
        {
            return _folder.CacheFilePath(_name);
        }
    }
    
}
