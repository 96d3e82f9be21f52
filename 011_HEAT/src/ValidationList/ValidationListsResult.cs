/*
 * Result of GetValidationListsWithFields: one row per list, field rows keyed by list name, and
 * error messages for individual lists.
 */
using System;
using System.Collections.Generic;

namespace HEAT.ValidationList
{
    [Serializable]
    public class ValidationListsResult
    {
        public List<Array> validationLists { get; set; } = new List<Array>();

        public Dictionary<string, List<Array>> fields { get; set; } = new Dictionary<string, List<Array>>();

        public List<string> errors { get; set; } = new List<string>();
    }
}
