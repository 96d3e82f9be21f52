/*
 * Produces thumbnail inputs for a grid: a request description, the URL of the grid renderer page,
 * and a grid definition filled with generated sample rows instead of stored data.
 * GetGridDefinition loads the grid metadata and builds unfiltered grid parameters. A fake data
 * provider then writes the grid response into a string. CheckMetaData only tries to build the grid
 * query and returns a message when that throws.
 */
namespace SaaS.WebUI.ThumbnailGenerator
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Web;

    using DataLayer;
    using MetaDataDefinition.Revisions.R1.ReadOnly;
    using SaaS.WebUI.Handlers;

    public partial class GridThumbGenerator : ThumbStrategy
    {
        private string _revision;

        public GridThumbGenerator(ThumbGeneratorRequest thumbRequest)
        {
            this.thumbRequest = thumbRequest;
            this.Initialize();
        }

        /// <summary>
        /// Builds a Grid request from names alone, so the generator can be used without an incoming
        /// HTTP request.
        /// </summary>
        public GridThumbGenerator(string TableRef, string GridName)
        {
            this.thumbRequest = new ThumbGeneratorRequest() { TableRef = TableRef, GridName = GridName, type = ThumbGeneratorRequestType.Grid };
            this.Initialize();
        }

        public override string GetRequestInfo()
        {
            return string.Format("Grid:{0}:{1}", this.thumbRequest.TableRef, this.thumbRequest.GridName);
        }

        public override string PrepareThumbGeneratorUrl()
        {
            return string.Format("{0}://{1}{2}/{3}?{5}={6}&{7}={8}&{9}={10}", new object[]
            {
                "http",
                HttpContext.Current.Request.ServerVariables["HTTP_HOST"],
                HttpContext.Current.Request.ApplicationPath.Equals("/") ? string.Empty : HttpContext.Current.Request.ApplicationPath,
                "ThumbnailGenerator/GridRenderer.aspx",
                HttpUtility.UrlEncode(this.thumbRequest.TableRef), 
                "TableRef",
                HttpUtility.UrlEncode(this.thumbRequest.TableRef),
                "GridName",
                HttpUtility.UrlEncode(this.thumbRequest.GridName),
                "WType",
                "Grid",
            });
        }
        
        public string GetGridDefinition(ISessionContext ctx)
        {
            // The instance overload always asks for three sample records.
            return GetGridDefinition(ctx, thumbRequest.GridName, 3);
        }

        public static string GetGridDefinition(ISessionContext ctx, string gridName, int recordCount)
        {
            IGridMetaData gridDefinition = Meta.Readonly.Get<IGridMetaData>(gridName, ctx);
            // The parameters carry no built-in filters, no forced grouping, no forced cache
            // reload, and a page size of 0. The number of rows comes from recordCount, which is
            // handed to the fake provider.
            var gData = new GridData2(new GridParams() { BuiltInFilter = new GridBuiltInFilter() { filters = new List<GridBuiltInFilterItem>() }, ForceNoGroup = false, ForceReloadCache = false, GridDefName = gridName, PageSize = 0 }, ctx);
            using (var sw = new StringWriter())
            {
                // The fake provider gets the grid metadata and the query built from the same
                // parameters. The grid data writes its response through that provider into the
                // string writer.
                FakeGridDataProvider gProvider = new FakeGridDataProvider(ctx, recordCount, gridDefinition, gData.GetObjectQuery());
                gData.WriteResponse(gProvider, sw);
                return sw.ToString();
            }
        }

        public override string CheckMetaData(ISessionContext ctx)
        {
            try
            {
                // Only building the query is tested; the query is discarded. Any exception turns
                // into the error message, and an empty string means the metadata is usable.
                string gridDef = Request.GridName;
                var gData = new GridData2(new GridParams() { BuiltInFilter = new GridBuiltInFilter() { filters = new List<GridBuiltInFilterItem>() }, ForceNoGroup = false, ForceReloadCache = false, GridDefName = gridDef, PageSize = 0 }, ctx);
                var query = gData.GetObjectQuery();

                return string.Empty;
            }
            catch
            {
                return "Metadata is broken or list is used outside of general context";
            }
        }
    }
}
