/*
 * Carries the result of a service command, and PipelineManager treats any non-empty Error as a
 * failure.
 */
using System;

namespace GBU.ServiceApi
{
    [Serializable]
    public class CommandResponse
    {
        public object Response { get; set; }

        public string Error { get; set; }
    }
}
