/*
 * Bundles the service API, pipeline controller, session and logger that PipelineManager needs for
 * a run, and sets all four once in the constructor.
 */
using System;

namespace GBU
{
    public class ExecutionContext
    {
        public ExecutionContext(IServiceApi serviceApi, IPipelineController pipelineController, IGbuSessionContext sessionContext, ILogger logger)
        {
            ServiceApi = serviceApi ?? throw new ArgumentNullException(nameof(serviceApi));
            // Unlike the other three arguments, the pipeline controller is not checked, so it may
            // be null.
            PipelineController = pipelineController;
            SessionContext = sessionContext ?? throw new ArgumentNullException(nameof(sessionContext));
            Logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public IServiceApi ServiceApi { get; private set; }

        public IPipelineController PipelineController { get; private set; }

        public IGbuSessionContext SessionContext { get; private set; }

        public ILogger Logger { get; private set; }
    }
}
