/*
 * Holds one stored value record: a name, the value kept as a string, a type label, flags and audit
 * columns. IsValidType accepts exactly six labels with exact case, so "text" or null returns
 * false.
 */
using System;

namespace DataLayer.StoredValues.Definition;

public class StoredValue : IStoredValue
{
    public static bool IsValidType(string type)
    {
        return type is "Number" or "Text" or "Boolean" or "JSON" or "XML" or "Date/Time";
    }

    public string RecId { get; set; }
    public string Name { get; set; }
    /// <summary>
    /// The value is always a string, whatever Type says, for example "42" for Number.
    /// </summary>
    public string Value { get; set; }
    public string Type { get; set; }
    public string Description { get; set; }
    public DateTime LastModDateTime { get; set; }
    public DateTime CreatedDateTime { get; set; }
    public string CreatedBy { get; set; }
    public string LastModBy { get; set; }
    public bool UserSpecific { get; set; }
    public bool SessionPersistent { get; set; }
}
