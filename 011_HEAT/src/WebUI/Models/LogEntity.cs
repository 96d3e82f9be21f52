/*
 * A serializable log entry: level, message and an optional time.
 */
using System;

namespace HEAT.WebUI.Models
{
    [Serializable]
    public class LogEntity
    {
        public string Level { get; set; }

        public string Message { get; set; }

        public DateTime? Time { get; set; }
    }
}
