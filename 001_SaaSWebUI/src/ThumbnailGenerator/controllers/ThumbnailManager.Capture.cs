using System;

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
            throw new NotImplementedException();
        }
    }
}
