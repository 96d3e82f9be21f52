/*
 * Serializable result wrapper: a success flag, a message and the object matching configuration it
 * concerns.
 */
using System;

namespace HEAT.ObjectMatching.Models
{
    [Serializable]
    public class ObjectMatchingResponse
    {
        public bool Success { get; set; }

        public string Message { get; set; }

        public ObjectMatching ObjectMatching { get; set; }
    }
}
