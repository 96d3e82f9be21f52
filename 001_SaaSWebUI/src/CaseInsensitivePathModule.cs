/*
 * On each request's BeginRequest, matches paths that end in a handler or page extension. It
 * resolves the file part against the disk one segment at a time, ignoring case, and caches the
 * outcome per requested spelling. When the on-disk spelling differs, it rewrites the request to it
 * and keeps the path info and the query string.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Hosting;

namespace SaaS.WebUI
{
	/// <summary>
	/// Lets the URLs that the code names in another case than the files (e.g. ~/services/cachecontrol.asmx for
	/// Services/CacheControl.asmx) reach their files where file names are case-sensitive, as on Linux under Mono.
	/// </summary>
	public class CaseInsensitivePathModule : IHttpModule
	{
		/// <summary>
		/// The file group stops lazily at the first handler extension, and any following "/…" is
		/// path info. For example, /app/Services/X.asmx/Run splits into /app/Services/X.asmx and
		/// /Run.
		/// </summary>
		private static readonly Regex EntryPointPath = new Regex(@"^(?<file>.*?\.(asmx|ashx|aspx|svc))(?<info>/.*)?$", RegexOptions.IgnoreCase);
		/// <summary>
		/// The cache is keyed by exact spelling, so each spelling is resolved once per app domain.
		/// Null outcomes are cached too, so an unresolved spelling is not looked up again.
		/// </summary>
		private static readonly ConcurrentDictionary<string, string> Resolved = new ConcurrentDictionary<string, string>(StringComparer.Ordinal);

		public void Init(HttpApplication context)
		{
			context.BeginRequest += (sender, e) => Rewrite(((HttpApplication)sender).Context);
		}

		public void Dispose()
		{
		}

		private static void Rewrite(HttpContext context)
		{
			var match = EntryPointPath.Match(context.Request.Path);
			if (!match.Success)
			{
				return;
			}

			var file = match.Groups["file"].Value;
			var resolved = Resolved.GetOrAdd(file, Resolve);
			// Paths already spelled as on disk, or not found, go through unchanged.
			if (resolved != null && resolved != file)
			{
				var query = context.Request.Url.Query;
				// Url.Query includes the leading "?", which RewritePath's query argument must not
				// have.
				context.RewritePath(resolved, match.Groups["info"].Value, query.Length > 0 ? query.Substring(1) : string.Empty);
			}
		}

		private static string Resolve(string virtualPath)
		{
			// At the site root the virtual path "/" trims to "", so every rooted path passes the
			// prefix check.
			var appPath = HttpRuntime.AppDomainAppVirtualPath.TrimEnd('/');
			if (!virtualPath.StartsWith(appPath + "/", StringComparison.OrdinalIgnoreCase))
			{
				return null;
			}

			var directory = HostingEnvironment.ApplicationPhysicalPath;
			var result = appPath;
			foreach (var segment in virtualPath.Substring(appPath.Length + 1).Split('/'))
			{
				// An exact-case name wins over other case variants. Example: with both "Services"
				// and "services" on disk, segment "services" picks "services".
				var entry = Directory.EnumerateFileSystemEntries(directory)
					.Select(Path.GetFileName)
					.OrderBy(name => name == segment ? 0 : 1)
					.FirstOrDefault(name => string.Equals(name, segment, StringComparison.OrdinalIgnoreCase));
				// One missing segment makes the whole path unresolved and leaves it as requested.
				if (entry == null)
				{
					return null;
				}

				directory = Path.Combine(directory, entry);
				result += "/" + entry;
			}

			return result;
		}
	}
}
