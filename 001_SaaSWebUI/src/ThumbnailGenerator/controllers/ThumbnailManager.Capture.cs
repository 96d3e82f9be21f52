/*
 * Serves thumbnail pictures from the thumbs table, keyed by the strategy's request info and the
 * current metadata revision. GetThumbnail reads a stored picture first. Only when none with bytes
 * exists does it initialize the strategy, request a capture and read again, and a second miss
 * returns null. CallBrowser fills the strategy's thumb dependencies before it passes the
 * strategy's argument line to the command line utility, so the dependencies are in place when the
 * capture starts. ReadThumbMarkup reads a record's stored markup by its RecId.
 */
using System;
using System.Linq;
using DataLayer;

namespace SaaS.WebUI.ThumbnailGenerator.controllers
{
    public sealed partial class ThumbnailManager
    {
        private void CallBrowser(ThumbStrategy strategy, DataLayer.ISessionContext ctx, DataLayer.IConnection connection)
        {
            if (strategy == null)
                throw new ArgumentNullException(nameof(strategy));
            strategy.FillThumbDependencies(ctx, connection);
            CallCommandLineUtility(strategy.GetArgumentsLine(ctx, connection));
        }

        public byte[] GetThumbnail(ThumbStrategy strategy, string AppId, DataLayer.IConnection connection, DataLayer.ISessionContext ctx)
        {
            if (strategy == null)
                throw new ArgumentNullException(nameof(strategy));

            // A thumbnail of the current metadata revision is taken once: the command line utility renders the strategy's
            // page in a browser and stores the picture (and its markup) in FRS_data_thumbs, where it is read from.
            string requestInfo = strategy.GetRequestInfo();
            string revision = strategy.GetCurrentRevision(connection);
            byte[] thumb = ReadThumb(requestInfo, revision, connection);
            if (thumb == null)
            {
                // Initialize runs only on a miss, right before the capture is requested, so a
                // cached picture never touches the strategy's state.
                strategy.Initialize();
                RequestForThumbnail(strategy, AppId, ctx, connection);
                thumb = ReadThumb(requestInfo, revision, connection);
            }
            return thumb;
        }

        internal static byte[] ReadThumbMarkup(string id, DataLayer.IConnection connection)
        {
            var query = new Query { Connection = connection };
            query.AddTable(ThumbsTable);
            query.AddFields("RecId", "Markup");
            query.AddWhere(r => r.tf["RecId"] == id);
            // Null when no row has that id or its Markup value is not a byte array.
            return query.Select(r => r.tf["Markup"].GetDBValue() as byte[]).FirstOrDefault();
        }

        private static byte[] ReadThumb(string requestInfo, string revision, DataLayer.IConnection connection)
        {
            var query = new Query { Connection = connection };
            query.AddTable(ThumbsTable);
            query.AddFields("RequestInfo", RevisionField, "Thumb");
            query.AddWhere(r => r.tf["RequestInfo"] == requestInfo);
            query.AddWhere(r => r.tf[RevisionField] == revision);
            // Rows whose Thumb is null or empty are passed over, so a record saved without picture
            // bytes counts as a miss and leads to a new capture.
            return query.Select(r => r.tf["Thumb"].GetDBValue() as byte[]).FirstOrDefault(b => b != null && b.Length > 0);
        }
    }
}
