/*
 * Receives the pipeline's events in a fixed order: RunJob calls OnStartPipeline, then for each
 * upload OnStartObjectUpload followed by either OnEndObjectUpload or a Log overload, and at the
 * end OnEndPipeline before WriteStatistics.
 */
using System;
using System.Collections.Generic;
using SaaS.Shared;

namespace GBU
{
    public interface ILogger
    {
        void WriteStatistics();

        void LogCRUD(LogCrudType crudType, string message);

        void Log(Exception ex);

        void Log(string message);

        void Log(Exception ex, RawObject obj);

        void Log(string errorMessage, RawObject obj);

        void OnStartPipeline();

        void OnEndPipeline();

        void OnStartObjectUpload();

        void OnEndObjectUpload(LogCrudType logCrudType, string targetObjectName, Dictionary<string, UniqueKeyContainer> uniqueKey);
    }
}
