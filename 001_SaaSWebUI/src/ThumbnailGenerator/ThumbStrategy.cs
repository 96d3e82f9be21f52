/*
 * Base class for thumbnail strategies. It snapshots the current request's cookies, the renderer
 * URL and the markup URL, and builds command-line argument strings for ThumbnailGenerator.exe.
 * Subclasses supply the revision, the request info and the renderer URL. Initialize reads
 * HttpContext.Current and calls the virtual PrepareThumbGeneratorUrl, so it needs a live web
 * request and an assigned thumbRequest.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Web;
using DataLayer;
using HttpCookie = System.Web.HttpCookie;

namespace SaaS.WebUI.ThumbnailGenerator
{
	public abstract class ThumbStrategy
	{
		protected Dictionary<string, string> _cookies;
		protected string _thumbGeneratorUrl;
		protected string _markupUrl;
		protected ThumbGeneratorRequest thumbRequest;

		public abstract string GetCurrentRevision(IConnection connection);
		public abstract string GetRequestInfo();
		public abstract string PrepareThumbGeneratorUrl();
		/// <summary>
		/// All three values are fixed here and not recomputed, so later changes to the request or
		/// context are not reflected.
		/// </summary>
		public void Initialize()
		{
			_cookies = PrepareCookies();
			_thumbGeneratorUrl = PrepareThumbGeneratorUrl();
			_markupUrl = PrepareMarkupUrl();
		}
		public ThumbGeneratorRequest Request
		{
			get { return thumbRequest; }
		}

		/// <summary>
		/// Opens a connection for the abstract overload and disposes it once the revision string is
		/// returned.
		/// </summary>
		public string GetCurrentRevision(ISessionContext ctx)
			{
			using (IConnection cn = new Connection(ctx))
				{
				return GetCurrentRevision(cn);
				}
			}

		public string GetThumbGeneratorUrl()
		{
			return _thumbGeneratorUrl;
		}

		public Dictionary<string, string> PrepareCookies()
		{
			Dictionary<string, string> cookies = new Dictionary<string, string>();

			// When a cookie name occurs more than once, the first value is kept.
			foreach (string Key in HttpContext.Current.Request.Cookies.AllKeys)
			{
				HttpCookie cookie = HttpContext.Current.Request.Cookies[Key];
				if (!cookies.ContainsKey(Key))
				{
					cookies.Add(Key, cookie.Value);
				}
			}
			return cookies;
		}

		public Dictionary<string, string> GetCookies()
		{
			return _cookies;
		}
        public string PrepareMarkupUrl()
		{

            return String.Format("{0}://{1}{2}/{3}?id=", "http", HttpContext.Current.Request.ServerVariables["HTTP_HOST"], HttpContext.Current.Request.ApplicationPath.Equals("/") ? String.Empty : HttpContext.Current.Request.ApplicationPath, "ThumbnailGenerator/GeneralRenderer.aspx");
		}
		/// <summary>
		/// The id is appended unencoded after "?id=".
		/// </summary>
		public string GetMarkupUrl(String id)
		{
			return _markupUrl + id;
		}
        public string MetaType
        {
            // The enum member's name, passed as the -meta argument.
            get { return thumbRequest.type.ToString(); }
        }

		/// <summary>
		/// An empty string means the metadata passed the check; subclasses return a message
		/// otherwise.
		/// </summary>
		public virtual string CheckMetaData(ISessionContext ctx)
			{
			return String.Empty;
			}

        /// <summary>
        /// Формирует аргументы командной строки для вызова 
        /// ThumbnailGenerator.exe.
        /// </summary>
		public virtual string GetArgumentsLine(ISessionContext ctx, IConnection connection)
		{
			// Spaces are replaced with "|_|" so each value stays a single space-free token on the
			// command line.
			String paramProvider = String.Format("-provider {0}", connection.Provider.Replace(" ", "|_|"));
			String paramConnectionString = String.Format("-cs {0}", connection.ConnectionString.Replace(" ", "|_|"));
			String paramUrl = String.Format("-url {0}", GetThumbGeneratorUrl());
			String paramCookies = "-AC |_|";
			string paramLocalCookies = "-LC |_|";//local cookies - cookies set specially for the particular ThumbnailGenerator.exe instance.
			String paramRequestInfo = String.Format("-info {0}", GetRequestInfo().Replace(" ", "|_|"));
			// The revision and -meta values are not space-escaped.
			String paramRevision = String.Format("-revision {0}", GetCurrentRevision(connection));
			String paramMeta = String.Format("-meta {0}", MetaType);

			String paramApp = string.Format("-appid {0}", ctx.ApplicationID().Replace(" ", "|_|"));

			String paramAppConnection = string.Format("{0} {1} {2} {3} {4} {5} {6} {7} {8}", paramProvider, paramConnectionString, paramUrl, paramCookies, paramLocalCookies, paramRequestInfo, paramRevision, paramMeta, paramApp);

            // -rect не установлен
			return paramAppConnection;
		}

        /// <summary>
        /// Формирует аргументы командной строки для вызова 
        /// ThumbnailGenerator.exe.
        /// </summary>
		public virtual string GetArgumentsMarkupLine(IConnection connection, String id, Rectangle rect)
		{
			String paramProvider = String.Format("-provider {0}", connection.Provider.Replace(" ", "|_|"));
			String paramConnectionString = String.Format("-cs {0}", connection.ConnectionString.Replace(" ", "|_|"));
			String paramUrl = String.Format("-url {0}", GetMarkupUrl(id));
			String paramCookies = "-AC |_|";
			string paramLocalCookies = "-LC |_|";//local cookies - cookies set specially for the particular ThumbnailGenerator.exe instance.
			String paramRequestInfo = String.Format("-info {0}", GetRequestInfo().Replace(" ", "|_|"));
            String paramRevision = String.Format("-revision {0}", GetCurrentRevision(connection));
			String paramMeta = String.Format("-meta {0}", MetaType);
			// For example, a rectangle at 10,20 sized 300x200 gives "-rect 10;20;300;200".
			String paramRect = String.Format("-rect {0};{1};{2};{3}", rect.Left, rect.Top, rect.Width, rect.Height);

			// This line has no -appid argument.
			String paramAppConnection = string.Format("{0} {1} {2} {3} {4} {5} {6} {7} {8}", paramProvider, paramConnectionString, paramUrl, paramCookies, paramLocalCookies, paramRequestInfo, paramRevision, paramMeta, paramRect);

			return paramAppConnection;
		}
		/// <summary>
		/// Hook with no default behavior; subclasses may override it.
		/// </summary>
		public virtual void FillThumbDependencies(ISessionContext ctx, IConnection connection)
		{
		}
	} 
}
