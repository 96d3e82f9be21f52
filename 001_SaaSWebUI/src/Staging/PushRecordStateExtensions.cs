/*
 * Flattens push states into SimpleDifference rows that carry a diff's path, both values, its
 * status and the row's business object references. The extension is lazy and emits one row per
 * Difference.
 */
using DataLayer;
using JsonReadWrite;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SaaS.WebUI.Staging
{
    public class SimpleDifference
    {
        public string[] BusinessObjectReferences { get; set; }
        public string Path { get; set; }
        public object Source { get; set; }
        public object Target { get; set; }
        public ConflictResolutionStatus ConflictResolutionStatus { get; set; }
    }

    public static class PushRecordStateExtensions
    {
        public static IEnumerable<SimpleDifference> ToSimpleDifferences(this IEnumerable<PushRecordState> states)
        {
            return states.SelectMany(pushRecordState => pushRecordState.Differences(), (pushRecordState, diff) => new SimpleDifference()
            {
                BusinessObjectReferences = (pushRecordState.Source.Record != null ? pushRecordState.Source : pushRecordState.Target).GetBusinessObjectReferences().ToArray(),
                Path = diff.Accessor.GetPath(),
                Source = diff.SourceValue,
                Target = diff.TargetValue,
                ConflictResolutionStatus = diff.ConflictResolutionStatus
            });
        }

        /// <summary>
        /// Gives "null" for null and uses JsonObject for composite objects. Strings are wrapped in
        /// double quotes, and numbers and other simple types use ToString.
        /// </summary>
        private static string ToJsonHandlingSimpleTypesProperly(this object obj)
        {
            if (obj == null)
                return "null";

            switch (Type.GetTypeCode(obj.GetType()))
            {
                case TypeCode.Object:
                    return JsonObject.ObjectToJson(obj);
                case TypeCode.String:
                    return "\"" + obj.ToString() + "\"";
                default:
                    return obj.ToString();
            }
        }
    }
}
