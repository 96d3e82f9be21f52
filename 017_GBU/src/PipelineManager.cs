/*
 * Handles failure at two levels. An error while downloading or reading ends the whole run and is
 * logged once, while an error in one upload is logged against its row and the next upload goes on.
 * In every case the temporary file is deleted, and the logger's end and statistics calls run.
 */
using System;
using System.IO;
using System.Linq;
using SaaS.Shared;

namespace GBU
{
    // Download -> read rows -> map -> create or update (by the mapping's key fields) through the service API.
    public static class PipelineManager
    {
        public static void RunJob(ExecutionContext context, Pipeline pipeline)
        {
            if (context == null)
                throw new ArgumentNullException(nameof(context));
            if (pipeline == null)
                throw new ArgumentNullException(nameof(pipeline));

            var logger = context.Logger;
            // GetTempFileName creates an empty file and runs before the try block, so if it
            // throws, neither OnStartPipeline nor the cleanup runs.
            var fileName = Path.GetTempFileName();
            logger.OnStartPipeline();
            try
            {
                // A missing downloader throws inside the try block, so it is logged like any other
                // failure and never reaches the caller.
                if (pipeline.Downloader == null)
                    throw new InvalidOperationException(string.Format("Pipeline \"{0}\" has no download location.", pipeline.Name));
                pipeline.Downloader.Download(fileName);

                foreach (var processor in pipeline.DataProcessors.Where(p => p != null))
                {
                    // Rows are uploaded as the processor yields them, so a lazy reader mixes
                    // reading with service calls.
                    foreach (var raw in processor.Read(fileName))
                    {
                        logger.LogCRUD(LogCrudType.Read, processor.Name);
                        foreach (var mapping in pipeline.Mappings.Where(m => m != null))
                            Upload(context, pipeline, mapping, raw);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Log(ex);
            }
            finally
            {
                if (File.Exists(fileName))
                    File.Delete(fileName);
                logger.OnEndPipeline();
                logger.WriteStatistics();
            }
        }

        private static void Upload(ExecutionContext context, Pipeline pipeline, Mapping mapping, RawObject raw)
        {
            var logger = context.Logger;
            var session = context.SessionContext;
            logger.OnStartObjectUpload();
            try
            {
                var command = mapping.CreateCommand(raw, pipeline.TimeZone);
                var key = mapping.GetUniqueKey(raw);
                // An empty key skips the search, so the row is always created as a new object.
                var existingId = key.Count == 0
                    ? null
                    : context.ServiceApi.SearchByUniqueKey(session.SessionKey, session.ApplicationID, mapping.TargetObjectName, key);

                LogCrudType crudType;
                ServiceApi.CommandResponse response;
                if (string.IsNullOrEmpty(existingId))
                {
                    crudType = LogCrudType.Create;
                    response = context.ServiceApi.CreateObjectOrdered(session.SessionKey, session.ApplicationID, command);
                }
                else
                {
                    crudType = LogCrudType.Update;
                    command.ObjectId = existingId;
                    response = context.ServiceApi.UpdateObject(session.SessionKey, session.ApplicationID, command);
                }

                // A null response counts as success. A response with Error text is logged against
                // the row, and OnEndObjectUpload is not called for it.
                if (response != null && !string.IsNullOrEmpty(response.Error))
                {
                    logger.Log(response.Error, raw);
                    return;
                }
                logger.OnEndObjectUpload(crudType, mapping.TargetObjectName, key);
            }
            catch (Exception ex)
            {
                // Catching here keeps one failed row or mapping from stopping the rest of the
                // uploads.
                logger.Log(ex, raw);
            }
        }
    }
}
