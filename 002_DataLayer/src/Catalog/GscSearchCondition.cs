/*
 * One field condition for a catalog table search, holding either a comparison value or a start/end
 * range. It is built directly by the catalog record types or converted implicitly from an R1
 * search condition.
 */
using System;
using SR = MetaDataDefinition.Revisions.R1;
using System.Linq;

namespace DataLayer.Catalog;

[Serializable]
public class GscSearchCondition
{
    /// <summary>
    /// Field names that IsValidGscFieldName rejects. The array Contains check is ordinal, so it is
    /// case-sensitive.
    /// </summary>
    private static string[] _invalidGscSearchFields = new string[] { "GscId", "GscLastModDateTime" };
    public string JoinRule;
    public string Condition;
    public string TableRef;
    public string FieldName;
    public string FieldType;
    public object FieldValue;
    public object FieldStartValue;
    public object FieldEndValue;

    public bool IsValidGscCondition
    {
        // Only FieldValue counts here: a condition that sets just FieldStartValue or
        // FieldEndValue, with a null FieldValue, is reported as invalid.
        get { return FieldValue != null && FieldValue.ToString().Length > 0; }
    }

    public bool IsValidGscFieldName
    {
        get { return !_invalidGscSearchFields.Contains(this.FieldName); }
    }

    #region Conversions

    /// <summary>
    /// The source's ObjectId becomes TableRef. A null source converts to null instead of throwing.
    /// </summary>
    public static implicit operator GscSearchCondition(SR.SearchCondition sc)
    {
        if (sc == null)
        {
            return null;
        }
        return new GscSearchCondition()
        {
            JoinRule = sc.JoinRule,
            Condition = sc.Condition,
            TableRef = sc.ObjectId,
            FieldName = sc.FieldName,
            FieldType = sc.FieldType,
            FieldValue = sc.FieldValue,
            FieldStartValue = sc.FieldStartValue,
            FieldEndValue = sc.FieldEndValue
        };
    }
    #endregion
}
